/*
 * Immutable status record with send time, file, SHA-256 hash, error and attempt time.
 */
namespace OFF.Services;

public sealed record BackupNuvemStatus(
    DateTime? EnviadoEm,
    string? Arquivo,
    string? Sha256,
    string? Erro,
    DateTime? TentadoEm = null
);
