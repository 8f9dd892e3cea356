namespace Lorvitor.Updates;

internal sealed record UpdateRelease(int Version, UpdateFile[] Files);

internal sealed record UpdateFile(string Path, long Size, string Sha256);

/// <summary>
/// Payload is the Base64 of the UpdateRelease JSON, and Signature the Base64 of its ECDSA P-256
/// signature.
/// </summary>
internal sealed record SignedRelease(string Payload, string Signature);

internal sealed record UpdateJournal(int Version, UpdateChange[] Files);

internal sealed record UpdateChange(string Path, bool Existed);
