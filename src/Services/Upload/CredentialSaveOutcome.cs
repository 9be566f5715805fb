/*
 * Four outcomes of saving credentials: saved, unchanged, refused, connection gone.
 */
namespace Valdazo.Services.Upload;

public enum CredentialSaveOutcome { Saved, Unchanged, Refused, ConnectionGone }
