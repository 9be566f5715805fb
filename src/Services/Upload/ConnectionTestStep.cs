namespace Valdazo.Services.Upload;

/// <summary>
/// The steps a test runs, in order: read the configuration, connect, sign in, create the
/// remote folder, send the test file, delete it.
/// </summary>
public enum ConnectionTestStep { Configuration, Connect, Login, RemoteFolder, Write, Delete }
