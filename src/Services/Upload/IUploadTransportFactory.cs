/*
 * Builds an upload transport from a connection's effective settings.
 */
namespace Valdazo.Services.Upload;

public interface IUploadTransportFactory
{
    IUploadTransport Create(EffectiveConnectionSettings settings);
}
