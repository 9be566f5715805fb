/*
 * Three failure kinds for an upload: transient, permanent, or expired.
 */
namespace Valdazo.Services;

public enum UploadFailureKind
{
    Transient,
    Permanent,
    Expired,
}
