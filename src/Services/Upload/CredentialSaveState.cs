/*
 * Two states of a credential save: stored or refused.
 */
namespace Valdazo.Services.Upload;

public enum CredentialSaveState { Stored, Refused }
