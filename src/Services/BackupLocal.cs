/*
 * Defines immutable records for a backup: a manifest with database size, a SHA-256 string, schema
 * version and pending counts; a result pairing a file with its manifest; and a status.
 */
using Microsoft.Data.Sqlite;
using MimeKit;
using MailKit;
using MailKit.Net.Smtp;
using MailKit.Security;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using SysImg = System.Drawing.Image;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;

namespace OFF.Services;

/// <summary>
/// InstalacaoUid defaults to null, so callers may omit it.
/// </summary>
public sealed record BackupManifesto(
    int Formato,
    string Aplicacao,
    string Versao,
    DateTime CriadoEm,
    string Computador,
    long TamanhoBanco,
    string Sha256,
    int VersaoSchema,
    int PedidosPendentes,
    int ClientesPendentes,
    Guid? InstalacaoUid = null);

public sealed record BackupLocalResultado(
    string Arquivo,
    BackupManifesto Manifesto);

public sealed record BackupLocalStatus(
    DateTime? UltimoBackup,
    string? Arquivo,
    string Erro);
