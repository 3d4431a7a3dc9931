/*
 * Immutable description of one remote backup, as returned by the administrative listing.
 */
namespace OFF.Services;

public sealed record BackupNuvemRemoto(
    string Id,
    string Representante,
    string Computador,
    string Usuario,
    DateTime? CriadoEm,
    DateTime? RecebidoEm,
    long Tamanho,
    string Arquivo);
