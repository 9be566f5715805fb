namespace Valdazo.Models;

/// <summary>The prepared bytes of one file sent for generation.</summary>
public sealed record MediaPayload(string FileName, string ContentType, byte[] Bytes);
