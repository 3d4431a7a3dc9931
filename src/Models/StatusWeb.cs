/*
 * Web status: active flag, optional last sync time, synced-today flag.
 */
using System;

namespace OFF.Models;

public sealed record StatusWeb(
    bool Ativo,
    DateTime? UltimaSincronizacao,
    bool SincronizadoHoje);
