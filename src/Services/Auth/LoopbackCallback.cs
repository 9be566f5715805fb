/*
 * Code and state taken from the browser's redirect to the loopback listener.
 */
namespace Valdazo.Services.Auth;

public sealed record LoopbackCallback(string Code, string State);
