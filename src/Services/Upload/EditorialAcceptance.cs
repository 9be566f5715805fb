namespace Valdazo.Services.Upload;

/// <summary>
/// What a connection does with an editorial file.
/// </summary>
public enum EditorialAcceptance { Accepted, NotAcceptedByStock, TurnedOffByUser, AcceptedAgainstStock }
