/*
 * Reads and writes secret data as one byte array, with no key.
 */
namespace Valdazo.Services.Upload;

internal interface ISecretBlobStorage
{
    Task<byte[]> LoadAsync();
    Task SaveAsync(byte[] data);
}
