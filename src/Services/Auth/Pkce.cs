/*
 * Creates a PKCE pair: a random 32-byte verifier encoded as unpadded base64url (43 characters),
 * and the unpadded base64url SHA-256 hash of that verifier's ASCII bytes as the challenge.
 */
using System.Security.Cryptography;
using System.Text;

namespace Valdazo.Services.Auth;

public readonly record struct PkcePair(string Verifier, string Challenge);

public static class PkceFactory
{
    public static PkcePair Create()
    {
        var verifier = Base64Url(RandomNumberGenerator.GetBytes(32));
        var challenge = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        return new PkcePair(verifier, challenge);
    }

    private static string Base64Url(byte[] bytes)
    {
        return Convert.ToBase64String(bytes)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
    }
}
