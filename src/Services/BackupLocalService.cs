/*
 * Makes, checks and restores local backups of the SQLite database. Each package is a zip that
 * holds a snapshot of the database, taken through SQLite's online backup, and a JSON manifest with
 * its SHA-256 hash, size, schema version, pending counts, machine name and installation id.
 * Creation builds the package in a temporary folder and moves the finished zip into place.
 * Validation unzips to another temporary folder and checks the manifest against the database.
 * Restoration validates the package and its origin, preserves the current database, and then swaps
 * the file in. Each creation path except the pre-restore copy prunes dated packages, and results
 * are appended to a pipe-separated log.
 */
namespace OFF.Services;

public sealed class BackupLocalService
{
    /// <summary>
    /// Entry names inside the zip; creation writes them and validation and restoration look them
    /// up, so all three depend on the same pair.
    /// </summary>
    private const string NomeBanco = "off.db";
    private const string NomeManifesto = "manifesto.json";
    private readonly string _bancoLocal;
    private readonly string _pastaBackups;
    private readonly string _arquivoLog;
    private readonly string _versaoAplicacao;
    private readonly OFF.Configuration.InstalacaoConfigService _instalacaoConfigService;

    public BackupLocalService(
        string versaoAplicacao,
        OFF.Configuration.InstalacaoConfigService instalacaoConfigService,
        string? bancoLocal = null,
        string? pastaBackups = null,
        string? arquivoLog = null)
    {
        _versaoAplicacao = versaoAplicacao;
        _instalacaoConfigService = instalacaoConfigService;
        // A null argument falls back to the application's standard locations; the log defaults to
        // backup.log in the logs folder.
        _bancoLocal = bancoLocal ?? OFF.Configuration.CaminhosApp.BancoLocal;
        _pastaBackups = pastaBackups ?? OFF.Configuration.CaminhosApp.PastaBackups;
        _arquivoLog = arquivoLog ?? Path.Combine(OFF.Configuration.CaminhosApp.PastaLogs, "backup.log");
    }

    public async Task<BackupLocalResultado?> CriarAutomaticoSeNecessarioAsync(CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(_pastaBackups);

        // Both automatic and cloud packages start with OFF-yyyyMMdd-, so any package already made
        // today, of either kind, suppresses this one and the method returns null.
        var prefixo = $"OFF-{DateTime.Today:yyyyMMdd}-";
        var jaExiste = Directory.EnumerateFiles(_pastaBackups, prefixo + "*.offbackup").Any();
        if (jaExiste)
            return null;

        var destino = Path.Combine(_pastaBackups, $"{prefixo}{DateTime.Now:HHmmss}.offbackup");
        var resultado = await CriarAsync(destino, cancellationToken);
        // Pruning runs only after a package was actually written.
        AplicarRetencao();
        return resultado;
    }

    public async Task<BackupLocalResultado> CriarParaNuvemAsync(CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(_pastaBackups);

        var destino = Path.Combine(
            _pastaBackups,
            $"OFF-{DateTime.Now:yyyyMMdd-HHmmss}.offbackup");

        var resultado = await CriarAsync(destino, cancellationToken);
        AplicarRetencao();
        return resultado;
    }

    public async Task<BackupLocalResultado> CriarAsync(string destino, CancellationToken cancellationToken = default)
    {
        if (!File.Exists(_bancoLocal))
            throw new FileNotFoundException("O banco local não foi encontrado.", _bancoLocal);

        // Normalising to a full path makes GetDirectoryName yield the real parent, which is
        // created if missing; a root-only path has no parent and is rejected.
        destino = Path.GetFullPath(destino);
        Directory.CreateDirectory(Path.GetDirectoryName(destino) ?? throw new InvalidDataException("O destino do backup é inválido."));

        var pastaTemporaria = Path.Combine(
            Path.GetTempPath(), $"OFF-Backup-{Guid.NewGuid():N}");

        Directory.CreateDirectory(pastaTemporaria);

        try
        {
            var bancoTemporario = Path.Combine(pastaTemporaria, NomeBanco);
            // The snapshot goes through SQLite instead of a file copy, so pages still held in the
            // write-ahead log are included.
            await CopiarBancoAsync(_bancoLocal, bancoTemporario, cancellationToken);

            // The copy, not the live file, is checked. A failed integrity check throws here,
            // before any zip is written.
            var dados = await ValidarBancoAsync(bancoTemporario, cancellationToken);
            // The hash covers the exact file that goes into the zip, which is what
            // ValidarPacoteAsync later recomputes.
            var hashBanco = await CalcularSha256Async(bancoTemporario, cancellationToken);

            // Formato and the application name must equal the values ValidarPacoteAsync demands,
            // or packages made here will be rejected.
            var manifesto = new BackupManifesto(
                Formato: 1,
                Aplicacao: "Garriren Conecta",
                Versao: _versaoAplicacao,
                CriadoEm: DateTime.Now,
                Computador: Environment.MachineName,
                TamanhoBanco: new FileInfo(bancoTemporario).Length,
                Sha256: hashBanco,
                VersaoSchema: dados.VersaoSchema,
                PedidosPendentes: dados.PedidosPendentes,
                ClientesPendentes: dados.ClientesPendentes,
                InstalacaoUid: _instalacaoConfigService.ObterInstalacaoUid()
            );

            await File.WriteAllTextAsync(
                Path.Combine(
                    pastaTemporaria, NomeManifesto),
                System.Text.Json.JsonSerializer.Serialize(manifesto, new System.Text.Json.JsonSerializerOptions
                {
                    WriteIndented = true
                }),
                cancellationToken);

            // The zip is built under a unique temporary name beside the destination. The final
            // move then replaces an existing destination in one step, so a partial zip never sits
            // under the real name.
            var arquivoTemporario = destino + $".{Guid.NewGuid():N}.tmp";
            try
            {
                System.IO.Compression.ZipFile.CreateFromDirectory(
                    pastaTemporaria,
                    arquivoTemporario,
                    System.IO.Compression.CompressionLevel.Optimal,
                    false);

                File.Move(arquivoTemporario, destino, true);
            }
            finally
            {
                // The temporary file survives only when zipping or the move failed.
                if (File.Exists(arquivoTemporario))
                    File.Delete(arquivoTemporario);
            }

            Registrar("SUCESSO", $"Backup criado: {destino}");
            return new BackupLocalResultado(destino, manifesto);
        }
        catch (Exception ex)
        {
            // Failures inside the try are logged and rethrown. A missing source database throws
            // before the try, so it is not logged.
            Registrar("ERRO", $"Falha ao criar backup: {ex.Message}");
            throw;
        }
        finally
        {
            // The snapshot folder is removed on success and on failure.
            Directory.Delete(pastaTemporaria, true);
        }
    }

    /// <summary>
    /// Checks, in order: both required entries exist, format and application name match, schema is
    /// not newer than the program's (DatabaseInitializer.VersaoAtual), the hash matches, the database passes the integrity check, and schema
    /// version and size agree with the manifest. Any mismatch throws InvalidDataException.
    /// </summary>
    public async Task<BackupLocalResultado> ValidarPacoteAsync(string arquivo, CancellationToken cancellationToken = default)
    {
        arquivo = Path.GetFullPath(arquivo);
        if (!File.Exists(arquivo))
            throw new FileNotFoundException("O arquivo de backup não foi encontrado.", arquivo);

        var pastaTemporaria = Path.Combine(
            Path.GetTempPath(), $"OFF-Validacao-{Guid.NewGuid():N}");

        Directory.CreateDirectory(pastaTemporaria);

        try
        {
            System.IO.Compression.ZipFile.ExtractToDirectory(arquivo, pastaTemporaria);

            var caminhoManifesto = Path.Combine(
                pastaTemporaria, NomeManifesto);
            var caminhoBanco = Path.Combine(pastaTemporaria, NomeBanco);

            // Both entries are required; other entries in the zip are ignored.
            if (!File.Exists(caminhoManifesto) || !File.Exists(caminhoBanco))
                throw new InvalidDataException("O pacote não contém os arquivos obrigatórios.");

            var manifestoBruto = await File.ReadAllTextAsync(caminhoManifesto, cancellationToken);
            var manifesto = System.Text.Json.JsonSerializer.Deserialize<BackupManifesto>(manifestoBruto)
                ?? throw new InvalidDataException("O manifesto do backup é inválido.");

            // A manifest that lacks these properties deserialises with default values and fails
            // here.
            if (manifesto.Formato != 1 || manifesto.Aplicacao != "Garriren Conecta")
                throw new InvalidDataException("O formato do backup não é compatível.");

            // Older schema versions pass, and a newer one is refused.
            if (manifesto.VersaoSchema > Data.DatabaseInitializer.VersaoAtual)
                throw new InvalidDataException(
                    $"O backup usa o banco versão {manifesto.VersaoSchema}, " +
                    $"mas este programa suporta até a versão {Data.DatabaseInitializer.VersaoAtual}.");

            var hashAtual = await CalcularSha256Async(caminhoBanco, cancellationToken);
            // Convert.ToHexString produces uppercase hex, so the comparison ignores case. The hash
            // is checked before the extracted database is opened.
            if (!hashAtual.Equals(manifesto.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("O backup foi alterado ou está corrompido.");

            var dados = await ValidarBancoAsync(caminhoBanco, cancellationToken);
            // The manifest's schema version and size must match what is actually read from the
            // extracted file.
            if (dados.VersaoSchema != manifesto.VersaoSchema || new FileInfo(caminhoBanco).Length != manifesto.TamanhoBanco)
                throw new InvalidDataException("Os dados do backup não conferem com o manifesto.");

            return new BackupLocalResultado(arquivo, manifesto);
        }
        finally
        {
            Directory.Delete(pastaTemporaria, true);
        }
    }

    public async Task RestaurarAsync(string arquivo, CancellationToken cancellationToken = default)
    {
        // The package and its origin are checked before anything changes. A rejected package
        // leaves the current database and its side files untouched.
        await ValidarPacoteParaRestauracaoAsync(arquivo, cancellationToken);

        Directory.CreateDirectory(_pastaBackups);

        // If preservation throws, including in its raw-copy fallback, the restore stops here with
        // the live database unchanged.
        if (File.Exists(_bancoLocal))
            await PreservarBaseAtualAsync(cancellationToken);

        var pastaTemporaria = Path.Combine(
            Path.GetTempPath(), $"OFF-Restauracao-{Guid.NewGuid():N}");

        Directory.CreateDirectory(pastaTemporaria);

        try
        {
            // The package is extracted again into its own folder and rechecked before it replaces
            // anything.
            System.IO.Compression.ZipFile.ExtractToDirectory(arquivo, pastaTemporaria);

            var bancoRestaurado = Path.Combine(pastaTemporaria, NomeBanco);
            await ValidarBancoAsync(bancoRestaurado, cancellationToken);

            // Pooled connections are released so that they no longer hold the database file while
            // it is replaced.
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            // Stale -wal and -shm files are removed so SQLite does not apply the old log to the
            // restored database.
            ExcluirSeExistir(_bancoLocal + "-wal");
            ExcluirSeExistir(_bancoLocal + "-shm");

            // The copy is made beside the live file so the following move is a rename within the
            // same folder, replacing the old database.
            var bancoTemporario = _bancoLocal + $".{Guid.NewGuid():N}.restore";
            File.Copy(bancoRestaurado, bancoTemporario, true);
            try
            {
                File.Move(bancoTemporario, _bancoLocal, true);
            }
            finally
            {
                ExcluirSeExistir(bancoTemporario);
            }

            Registrar("SUCESSO", $"Backup restaurado: {arquivo}");
        }
        catch (Exception ex)
        {
            Registrar("ERRO", $"Falha ao restaurar backup: {ex.Message}");
            throw;
        }
        finally
        {
            Directory.Delete(pastaTemporaria, true);
        }
    }

    public async Task<BackupLocalResultado> ValidarPacoteParaRestauracaoAsync(
        string arquivo,
        CancellationToken cancellationToken = default)
    {
        var resultado = await ValidarPacoteAsync(arquivo, cancellationToken);
        // Unlike plain validation, restoration also rejects packages from another installation or
        // machine.
        ValidarOrigemDaRestauracao(resultado.Manifesto);
        return resultado;
    }

    private void ValidarOrigemDaRestauracao(BackupManifesto manifesto)
    {
        var computadorAtual = Environment.MachineName.Trim();

        // When the manifest carries an installation id, only that id decides, and the machine name
        // is shown in the message only.
        if (manifesto.InstalacaoUid is not null)
        {
            var instalacaoAtual = _instalacaoConfigService.ObterInstalacaoUid();

            if (manifesto.InstalacaoUid.Value != instalacaoAtual)
            {
                throw new InvalidOperationException(
                    $"Este backup pertence a outra instalação.\n\n" +
                    $"Backup: {manifesto.Computador}\n" +
                    $"Computador atual: {computadorAtual}\n\n" +
                    $"Para evitar duplicidade de pedidos e clientes, a restauração comum foi bloqueada. Entre em contato com o suporte para realizar uma troca de equipamento.");
            }

            return;
        }

        // Without an installation id, the machine names must match, trimmed and compared
        // case-insensitively.
        if (!string.Equals(
                manifesto.Computador.Trim(),
                computadorAtual,
                StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                $"Este backup antigo foi criado em outro computador.\n\n" +
                $"Backup: {manifesto.Computador}\n" +
                $"Computador atual: {computadorAtual}\n\n" +
                $"Para evitar duplicidade de pedidos e clientes, a restauração comum foi bloqueada. Entre em contato com o suporte para realizar uma troca de equipamento.");
        }
    }

    public BackupLocalStatus ObterStatus()
    {
        try
        {
            // The newest package by last write time is picked from every .offbackup file in the
            // folder, including pre-restore copies. A missing folder yields nulls.
            var ultimoBackup = Directory.Exists(_pastaBackups)
                ? Directory.EnumerateFiles(
                        _pastaBackups, "*.offbackup")
                    .Select(path =>
                        new FileInfo(path))
                    .OrderByDescending(file =>
                        file.LastWriteTime)
                    .FirstOrDefault()
                : null;

            return new BackupLocalStatus(
                ultimoBackup?.LastWriteTime,
                ultimoBackup?.FullName,
                null);
        }
        catch (Exception ex)
        {
            // Errors are returned in the third field instead of being thrown.
            return new BackupLocalStatus(
                null,
                null,
                ex.Message);
        }
    }

    private static async Task CopiarBancoAsync(string origem, string destino, CancellationToken cancellationToken)
    {
        // Pooling is off so disposing the connections closes the files at once. The source is
        // opened read-only and waits up to 15 seconds.
        var csOrigem = new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder
        {
            DataSource = origem,
            Mode = Microsoft.Data.Sqlite.SqliteOpenMode.ReadOnly,
            Pooling = false,
            DefaultTimeout = 15
        }.ToString();

        var csDestino = new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder
        {
            DataSource = destino,
            Mode = Microsoft.Data.Sqlite.SqliteOpenMode.ReadWriteCreate,
            Pooling = false,
            DefaultTimeout = 15
        }.ToString();

        using var conexaoOrigem = new Microsoft.Data.Sqlite.SqliteConnection(csOrigem);
        using var conexaoDestino = new Microsoft.Data.Sqlite.SqliteConnection(csDestino);

        await conexaoOrigem.OpenAsync(cancellationToken);
        await conexaoDestino.OpenAsync(cancellationToken);

        // Copies the whole database, overwriting whatever the destination file held.
        conexaoOrigem.BackupDatabase(conexaoDestino);
    }

    private async Task PreservarBaseAtualAsync(CancellationToken cancellationToken)
    {
        // The name OFF-antes-restauracao-timestamp keeps pre-restore copies apart from dated
        // packages, and they are not pruned here.
        var instante = DateTime.Now.ToString("yyyyMMdd-HHmmss");
        var destino = Path.Combine(
            _pastaBackups,
            $"OFF-antes-restauracao-{instante}.offbackup");

        try
        {
            await CriarAsync(destino, cancellationToken);
        }
        catch
        {
            // The packaged copy failed, for example because the current database failed its
            // integrity check (CriarAsync has already logged that as ERRO). The raw file and its
            // -wal are then copied unvalidated with a .db extension, which ObterStatus does not
            // list.
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();

            var fallback = Path.Combine(
                _pastaBackups,
                $"off-antes-restauracao-{instante}.db");

            File.Copy(_bancoLocal, fallback, true);
            if (File.Exists(_bancoLocal + "-wal"))
                File.Copy(_bancoLocal + "-wal", fallback + "-wal", true);
            Registrar(
                "ATENCAO",
                "A base anterior não passou na validação e foi preservada sem alterações: " + fallback);
        }
    }

    private static async Task<DadosBanco> ValidarBancoAsync(string banco, CancellationToken cancellationToken)
    {
        // Read-only, so validation never modifies the file being checked.
        var connectionString = new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder
        {
            DataSource = banco,
            Mode = Microsoft.Data.Sqlite.SqliteOpenMode.ReadOnly,
            ForeignKeys = true,
            Pooling = false,
            DefaultTimeout = 15
        }.ToString();

        using var connection = new Microsoft.Data.Sqlite.SqliteConnection(connectionString);
        await connection.OpenAsync(cancellationToken);

        using var integridade = connection.CreateCommand();
        integridade.CommandText = "PRAGMA integrity_check;";
        // integrity_check returns a single ok row when the database is sound. Otherwise the first
        // reported problem becomes the exception text.
        var resultado = Convert.ToString(await integridade.ExecuteScalarAsync(cancellationToken));
        if (!string.Equals(resultado, "ok", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("A verificação do banco falhou: " + resultado);

        // The version is read from the row with Id 1; the file must contain the Schema_Versao,
        // Pedidos and Clientes tables or these queries throw.
        var versaoSchema = await ObterInteiroAsync(
            connection,
            "SELECT Versao FROM Schema_Versao WHERE Id = 1;",
            cancellationToken);

        // Counts of orders whose Status is N or D and of clients whose sync state is not 0 go into
        // the manifest only; nothing here checks them.
        var pedidosPendentes = await ObterInteiroAsync(
            connection,
            "SELECT COUNT(*) FROM Pedidos WHERE Status IN ('N', 'D');",
            cancellationToken);

        var clientesPendentes = await ObterInteiroAsync(
            connection,
            "SELECT COUNT(*) FROM Clientes WHERE Situacao_Sincronizacao <> 0;",
            cancellationToken);

        return new DadosBanco(versaoSchema, pedidosPendentes, clientesPendentes);
    }

    private static async Task<int> ObterInteiroAsync(
        Microsoft.Data.Sqlite.SqliteConnection connection,
        string sql,
        CancellationToken cancellationToken)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        var valor = await command.ExecuteScalarAsync(cancellationToken);
        // A null scalar converts to 0.
        return Convert.ToInt32(valor);
    }

    private async Task<string> CalcularSha256Async(string arquivo, CancellationToken cancellationToken)
    {
        using var stream = File.OpenRead(arquivo);
        var hash = await System.Security.Cryptography.SHA256.HashDataAsync(stream, cancellationToken);
        // Produces 64 uppercase hex characters.
        return Convert.ToHexString(hash);
    }

    private void AplicarRetencao()
    {
        // Only packages whose names follow the dated pattern are considered, newest first.
        var backups = Directory.EnumerateFiles(_pastaBackups, "OFF-????????-*.offbackup")
            .Select(path => new FileInfo(path))
            .OrderByDescending(file => file.LastWriteTime)
            .ToList();

        // The seven newest packages are always kept.
        var manter = backups.Take(7).Select(file => file.FullName)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Packages are grouped by ISO year and week, so weeks crossing a year boundary sort
        // correctly. Grouping keeps the newest-first order, so the first file in each group is
        // that week's newest.
        var semanasRecentes = backups
            .GroupBy(file =>
            {
                var data = file.LastWriteTime.Date;
                return (Ano: System.Globalization.ISOWeek.GetYear(data),
                        Semana: System.Globalization.ISOWeek.GetWeekOfYear(data));
            })
            .OrderByDescending(grupo => grupo.Key.Ano)
            .ThenByDescending(grupo => grupo.Key.Semana)
            .Take(4);

        // Example: ten daily packages, days 1–3 in one week and days 4–10 in the next. Days 4–10
        // are kept as the newest seven, day 3 is kept as its week's newest, and days 1 and 2 are
        // deleted.
        foreach (var grupo in semanasRecentes)
            manter.Add(grupo.First().FullName);

        foreach (var file in backups.Where(file => !manter.Contains(file.FullName)))
            file.Delete();
    }

    private void Registrar(string resultado, string mensagem)
    {
        // The log path must have a parent folder, which is created on each call.
        var pasta = Path.GetDirectoryName(_arquivoLog)!;
        Directory.CreateDirectory(pasta);

        // Each entry is one line: local timestamp, outcome and message separated by pipes.
        File.AppendAllText(
            _arquivoLog,
            $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}|{resultado}|{mensagem}{Environment.NewLine}");
    }

    private static void ExcluirSeExistir(string caminho)
    {
        if (File.Exists(caminho))
            File.Delete(caminho);
    }

    /// <summary>
    /// Figures read from a validated database, copied into the manifest at creation and compared
    /// with it during validation.
    /// </summary>
    private sealed record DadosBanco(int VersaoSchema, int PedidosPendentes, int ClientesPendentes);
}
