/*
 * Sorts an upload exception into a retry kind: IO errors are Permanent, HTTP errors go by status
 * code, and everything else is Transient.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace Valdazo.Services;

public static class UploadFailureClassifier
{
    public static UploadFailureKind Classify(Exception ex) => ex switch
    {
        IOException => UploadFailureKind.Permanent,
        HttpRequestException hre => ClassifyHttp(hre),
        TaskCanceledException => UploadFailureKind.Transient,
        _ => UploadFailureKind.Transient,
    };

    private static UploadFailureKind ClassifyHttp(HttpRequestException ex)
    {
        if (!ex.StatusCode.HasValue)
        {
            return UploadFailureKind.Transient;
        }

        int code = (int)ex.StatusCode.Value;
        // Order matters: 408, 429 and 403 match before the 4xx range; e.g. 404 is Permanent, 503
        // Transient.
        return code switch
        {
            408 or 429 => UploadFailureKind.Transient,
            >= 500 and <= 599 => UploadFailureKind.Transient,
            403 => UploadFailureKind.Expired,
            >= 400 and <= 499 => UploadFailureKind.Permanent,
            _ => UploadFailureKind.Transient,
        };
    }
}
