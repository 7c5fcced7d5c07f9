namespace XFtp.Abstractions;

/// <summary>핸드셰이크 뒤에만 있는 값이다.</summary>
public sealed record ServerIdentity(
    string Host,
    int Port,
    string Sha256Fingerprint,
    bool ChainIsValid,
    string? Subject);
