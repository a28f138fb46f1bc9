/*
 * Downloads a zipped update package for either the agent itself or the Kopia executable, from an
 * override URL or from the Hub, and installs it. For the agent, the archive is extracted, copied
 * into a fixed staging folder without the reserved paths, and its appsettings.json is merged with
 * the installed one. A generated cmd script then waits for the service and this process to stop,
 * copies staging over the install directory and restarts the service, and the current host stops
 * itself shortly after. For Kopia, running kopia processes are stopped, the executable is swapped
 * with a .bak backup and its sibling files are copied over. Failures are rethrown as
 * InvalidOperationException with a formatted message, while cancellation passes through unwrapped.
 */
using System.IO.Compression;
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using KopiaCentral.Contracts;
using KopiaCentral.KopiaClient;

namespace KopiaCentral.Agent;

public sealed class SoftwareUpdateService
{
    private readonly HubApiClient _hub;
    private readonly AgentStateStore _stateStore;
    private readonly HubConnectionSettings _hubSettings;
    private readonly AgentCommandProgressReporter _progress;
    private readonly KopiaServerSupervisor _supervisor;
    private readonly IOptions<KopiaServerOptions> _kopiaOptions;
    private readonly Microsoft.Extensions.Hosting.IHostApplicationLifetime _lifetime;
    private readonly ILogger<SoftwareUpdateService> _logger;

    public SoftwareUpdateService(
        HubApiClient hub,
        AgentStateStore stateStore,
        HubConnectionSettings hubSettings,
        AgentCommandProgressReporter progress,
        KopiaServerSupervisor supervisor,
        IOptions<KopiaServerOptions> kopiaOptions,
        Microsoft.Extensions.Hosting.IHostApplicationLifetime lifetime,
        ILogger<SoftwareUpdateService> logger)
    {
        _hub = hub;
        _stateStore = stateStore;
        _hubSettings = hubSettings;
        _progress = progress;
        _supervisor = supervisor;
        _kopiaOptions = kopiaOptions;
        _lifetime = lifetime;
        _logger = logger;
    }

    /// <summary>
    /// Needs persisted enrollment state and throws without it; progress is reported as a percentage
    /// from 0 to 100. On Windows it returns after launching the script and scheduling host
    /// shutdown, and elsewhere it returns once staging is ready.
    /// </summary>
    public async Task<string> UpdateAgentAsync(UpdatePackagePayload payload, CancellationToken ct)
    {
        var state = _stateStore.Load() ?? throw new InvalidOperationException("Agent non enrolled: stato mancante.");
        // The version is used only in messages and falls back to "?" when the assembly carries
        // none.
        var current = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "?";
        var expected = payload?.ExpectedVersion;

        // A fresh GUID in "N" form (32 hex digits, no dashes) gives each run its own download
        // folder, unlike the staging folder below.
        var work = Path.Combine(Path.GetTempPath(), "KopiaCentral", "update-agent", Guid.NewGuid().ToString("N"));
        await _progress.ReportAsync($"Avvio aggiornamento agent (versione corrente: {current}, target Hub: {expected ?? "non specificata"})", 0, ct);
        await _progress.ReportAsync(
            $"AgentId={state.AgentId}, Hub={_hubSettings.EffectiveHubUrl}, downloadUrl override={(string.IsNullOrWhiteSpace(payload?.DownloadUrl) ? "no" : payload!.DownloadUrl)}",
            ct: ct);
        // The folder is created before the try block; the catch below deletes it recursively on
        // any failure other than cancellation.
        Directory.CreateDirectory(work);
        var zipPath = Path.Combine(work, "agent.zip");
        var extractDir = Path.Combine(work, "extract");

        try
        {
            await _progress.ReportAsync($"Cartella lavoro temporanea: {work}", 5, ct);

            if (!string.IsNullOrWhiteSpace(payload?.DownloadUrl))
                await _progress.ReportAsync("Download pacchetto da URL custom…", 10, ct);
            else
                await _progress.ReportAsync($"Download pacchetto agent da Hub ({_hubSettings.EffectiveHubUrl})…", 10, ct);

            _logger.LogInformation("Download pacchetto agent…");
            await DownloadPackageAsync(state, "agent", payload?.DownloadUrl, zipPath, ct);

            // Aborts before extraction if the download step returned without creating the file or
            // left it at zero bytes.
            if (!File.Exists(zipPath))
                throw new InvalidOperationException($"Zip agent non creato dopo il download: {zipPath}");
            var zipInfo = new FileInfo(zipPath);
            if (zipInfo.Length == 0)
                throw new InvalidOperationException($"Zip agent vuoto: {zipPath}");

            // N0 prints the size with group separators, e.g. 1234567 becomes "1,234,567" under an
            // English culture.
            await _progress.ReportAsync($"Download completato: {zipInfo.Length:N0} bytes → {zipPath}", 25, ct);

            await _progress.ReportAsync($"Estrazione zip in {extractDir}…", 30, ct);
            ZipFile.ExtractToDirectory(zipPath, extractDir, overwriteFiles: true);
            var extractedCount = Directory.EnumerateFiles(extractDir, "*", SearchOption.AllDirectories).Count();
            await _progress.ReportAsync($"Estrazione completata ({extractedCount} file)", 40, ct);

            var exeName = "KopiaCentral.Agent.exe";
            // The executable may sit in any subfolder and the first match wins; only its presence
            // is checked, and the whole extract tree is staged as is.
            var extracted = Directory.EnumerateFiles(extractDir, exeName, SearchOption.AllDirectories).FirstOrDefault()
                            ?? throw new InvalidOperationException($"Nel pacchetto non c'è {exeName} (contenuto estratto in {extractDir}).");
            await _progress.ReportAsync($"Eseguibile nel pacchetto: {extracted}", 45, ct);

            // Takes the running executable's folder, or the base directory with trailing
            // separators trimmed, because the script later appends its own backslash to this path.
            var installDir = Path.GetDirectoryName(Environment.ProcessPath)
                             ?? AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (string.IsNullOrWhiteSpace(installDir) || !Directory.Exists(installDir))
                throw new InvalidOperationException($"Directory installazione agent non valida: {installDir}");

            await _progress.ReportAsync($"Directory installazione corrente: {installDir}", 50, ct);

            // Staging is one fixed path shared by all runs, so it is wiped first to keep files
            // from an earlier package out of this install.
            var staging = Path.Combine(Path.GetTempPath(), "KopiaCentral", "agent-staging");
            if (Directory.Exists(staging))
            {
                await _progress.ReportAsync($"Rimozione staging precedente: {staging}", ct: ct);
                Directory.Delete(staging, recursive: true);
            }

            await _progress.ReportAsync($"Copia pacchetto in staging: {staging}…", 55, ct);
            // Skipping reserved paths keeps appsettings.Development.json and the state folder out
            // of staging, so xcopy never overwrites them in the install directory.
            CopyDirectory(extractDir, staging, skipReserved: true);
            await _progress.ReportAsync("Staging completato", 60, ct);

            // Se il pacchetto contiene un appsettings.json, viene unito con la config locale esistente.
            var packagedSettings = Path.Combine(staging, "appsettings.json");
            if (File.Exists(packagedSettings))
            {
                try
                {
                    await _progress.ReportAsync("Merge appsettings.json (pacchetto + config locale)…", 62, ct);
                    AgentAppsettingsUpdater.MergeForUpdate(installDir, packagedSettings);
                    // The merged result is read back from the install directory and written over
                    // the staged copy, so the later xcopy installs the merged file rather than the
                    // raw packaged one.
                    File.Copy(Path.Combine(installDir, "appsettings.json"), packagedSettings, overwrite: true);
                    _logger.LogInformation("appsettings.json aggiornato e unito con la config esistente.");
                    await _progress.ReportAsync("Merge appsettings.json completato", 65, ct);
                }
                catch (Exception ex)
                {
                    // The packaged file leaves the staging, so the copy keeps the installed settings.
                    File.Delete(packagedSettings);
                    _logger.LogWarning(ex, "Merge appsettings fallito; resta il file installato.");
                    await _progress.ReportAsync($"Merge appsettings fallito ({ex.Message}); resta il file installato", ct: ct);
                }
            }
            else
            {
                await _progress.ReportAsync("Nessun appsettings.json nel pacchetto (skip merge)", 65, ct);
            }

            // The script is written inside the work folder, which the script itself deletes
            // together with staging after a successful restart.
            var script = Path.Combine(work, "apply-agent-update.cmd");
            const string serviceName = "KopiaCentralAgent";
            // The PID is embedded so the script can wait for this exact process to exit, not just
            // for the service to report STOPPED.
            var agentPid = Environment.ProcessId;
            // Log su disco locale (CommonApplicationData), consultabile dopo il riavvio.
            var logFile = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "KopiaCentral",
                "agent-update.log");
            Directory.CreateDirectory(Path.GetDirectoryName(logFile)!);
            await _progress.ReportAsync($"Preparazione script apply: {script}", 70, ct);
            await _progress.ReportAsync($"Log locale post-riavvio: {logFile}", ct: ct);
            await _progress.ReportAsync($"Servizio Windows target: {serviceName}", ct: ct);

            // The script truncates the log with ">", waits 4 s, stops the service, then polls up
            // to 30 times at 1 s until the service is STOPPED and the PID is gone, force-killing
            // the PID if it remains. It retries xcopy up to 5 times at 2 s intervals, sets the
            // service to LocalSystem, starts it and polls 30 s for RUNNING. It exits with code 1
            // on copy or start failure and leaves staging in place. The !var! syntax needs delayed
            // expansion because variables set inside a for block are otherwise read at parse time.
            await File.WriteAllTextAsync(
                script,
                $"""
                @echo off
                setlocal EnableDelayedExpansion
                echo [%date% %time%] Agent update start > "{logFile}"
                echo [%date% %time%] Staging={staging} >> "{logFile}"
                echo [%date% %time%] InstallDir={installDir} >> "{logFile}"
                echo [%date% %time%] Agent PID={agentPid} >> "{logFile}"
                echo [%date% %time%] Attesa 4s prima di stop servizio... >> "{logFile}"
                timeout /t 4 /nobreak >nul
                echo [%date% %time%] sc stop {serviceName} >> "{logFile}"
                sc stop {serviceName} >> "{logFile}" 2>&1
                echo [%date% %time%] Attesa arresto servizio e processo Agent... >> "{logFile}"
                set "stopped=0"
                for /L %%N in (1,1,30) do (
                  sc query {serviceName} | find /I "STOPPED" >nul
                  if not errorlevel 1 set "stopped=1"
                  tasklist /FI "PID eq {agentPid}" | find "{agentPid}" >nul
                  if errorlevel 1 if "!stopped!"=="1" goto process_stopped
                  timeout /t 1 /nobreak >nul
                )
                :process_stopped
                tasklist /FI "PID eq {agentPid}" | find "{agentPid}" >nul
                if not errorlevel 1 (
                  echo [%date% %time%] Processo ancora attivo dopo 30s, terminazione forzata PID {agentPid} >> "{logFile}"
                  taskkill /PID {agentPid} /F >> "{logFile}" 2>&1
                  timeout /t 2 /nobreak >nul
                )
                echo [%date% %time%] Copia staging -> install >> "{logFile}"
                set "copyOk=0"
                for /L %%N in (1,1,5) do (
                  xcopy /E /Y /I /Q "{staging}\*" "{installDir}\" >> "{logFile}" 2>&1
                  if not errorlevel 1 (
                    set "copyOk=1"
                    goto copy_done
                  )
                  echo [%date% %time%] Copia fallita, nuovo tentativo %%N/5 >> "{logFile}"
                  timeout /t 2 /nobreak >nul
                )
                :copy_done
                if "!copyOk!"=="0" (
                  echo [%date% %time%] ERRORE: copia pacchetto fallita >> "{logFile}"
                  exit /b 1
                )
                echo [%date% %time%] Configuro servizio come LocalSystem per VSS >> "{logFile}"
                sc config {serviceName} obj= LocalSystem >> "{logFile}" 2>&1
                echo [%date% %time%] sc start {serviceName} >> "{logFile}"
                sc start {serviceName} >> "{logFile}" 2>&1
                set "started=0"
                for /L %%N in (1,1,30) do (
                  sc query {serviceName} | find /I "RUNNING" >nul
                  if not errorlevel 1 (
                    set "started=1"
                    goto service_started
                  )
                  timeout /t 1 /nobreak >nul
                )
                :service_started
                if "!started!"=="0" (
                  echo [%date% %time%] ERRORE: servizio non avviato entro 30s >> "{logFile}"
                  exit /b 1
                )
                echo [%date% %time%] Agent update done >> "{logFile}"
                rmdir /S /Q "{work}" >nul 2>&1
                rmdir /S /Q "{staging}" >nul 2>&1
                """,
                ct);

            // The hand-over (cmd, sc, xcopy) is the Windows service manager's work.
            if (!OperatingSystem.IsWindows())
            {
                // Without Windows nothing is launched; the staged package and script are left for
                // a manual step and the call still returns normally.
                await _progress.ReportAsync($"Pacchetto pronto in {staging}; lo script {script} richiede il servizio Windows.", 100, ct);
                return $"Aggiornamento preparato in {staging} (da {current}): il passaggio al nuovo agent richiede il servizio Windows ({script}).";
            }

            // ComSpec is preferred, with cmd.exe as fallback; /c runs the quoted script path and
            // exits, and no window is shown.
            var psi = new ProcessStartInfo
            {
                FileName = Environment.GetEnvironmentVariable("ComSpec") ?? "cmd.exe",
                Arguments = $"/c \"{script}\"",
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };

            await _progress.ReportAsync("Avvio script aggiornamento (stop servizio → copia file → riavvio)…", 85, ct);
            // Process.Start can return null, which is turned into an error so the catch below
            // cleans up the work folder.
            var scriptProcess = Process.Start(psi) ?? throw new InvalidOperationException($"Impossibile avviare script aggiornamento: {script}");
            await _progress.ReportAsync($"Script avviato (PID {scriptProcess.Id}). L'agent si arresta tra pochi secondi.", 95, ct);
            _logger.LogInformation("Script aggiornamento agent avviato; arresto processo corrente. Log: {Log}", logFile);

            // Shutdown is deferred 1.5 s so this method's result can still be delivered; it stays
            // ahead of the script's 4 s wait before sc stop. CancellationToken.None keeps the
            // request token from cancelling the delay.
            _ = Task.Run(async () =>
            {
                await Task.Delay(1500);
                _lifetime.StopApplication();
            }, CancellationToken.None);

            // The target version is appended as " → x" only when the payload supplied one.
            return $"Aggiornamento avviato (da {current}{(string.IsNullOrWhiteSpace(expected) ? "" : $" → {expected}")}). Dopo il riavvio controlla {logFile} sul client se qualcosa non torna.";
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Only the per-run work folder is removed here; staging from this run stays until the
            // next run wipes it.
            await _progress.ReportAsync($"ERRORE: {AgentErrorFormatter.Format(ex, "Aggiornamento interrotto")}", ct: ct);
            try
            {
                Directory.Delete(work, recursive: true);
            }
            catch
            {
                // ignore
            }

            throw new InvalidOperationException(AgentErrorFormatter.Format(ex, "Aggiornamento agent fallito"), ex);
        }
    }

    /// <summary>
    /// Replaces the Kopia executable found by the supervisor, or a default KopiaUI path under
    /// LocalApplicationData, whose folder is created so a first install also works. The work folder
    /// is deleted in the finally block on every outcome, including cancellation.
    /// </summary>
    public async Task<string> UpdateKopiaAsync(UpdatePackagePayload payload, CancellationToken ct)
    {
        var state = _stateStore.Load() ?? throw new InvalidOperationException("Agent non enrolled: stato mancante.");
        var work = Path.Combine(Path.GetTempPath(), "KopiaCentral", "update-kopia", Guid.NewGuid().ToString("N"));

        try
        {
            var targetExe = _supervisor.FindKopiaExecutable()
                            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                "Programs", "KopiaUI", "resources", "server", "kopia.exe");
            var targetDir = Path.GetDirectoryName(targetExe)
                            ?? throw new InvalidOperationException("Directory target Kopia non determinabile.");
            Directory.CreateDirectory(targetDir);
            Directory.CreateDirectory(work);

            var zipPath = Path.Combine(work, "kopia.zip");
            _logger.LogInformation("Download pacchetto Kopia…");
            await DownloadPackageAsync(state, "kopia", payload?.DownloadUrl, zipPath, ct);

            var extractDir = Path.Combine(work, "extract");
            ZipFile.ExtractToDirectory(zipPath, extractDir, overwriteFiles: true);
            var extracted = Directory.EnumerateFiles(extractDir, "kopia.exe", SearchOption.AllDirectories).FirstOrDefault()
                            ?? throw new InvalidOperationException("Nel pacchetto non c'è kopia.exe.");

            // Both the supervised process and any other process named kopia are stopped before the
            // executable and its sibling files are replaced.
            _supervisor.StopManagedProcess();
            TryStopKopiaProcesses();

            // The old .bak is deleted first because File.Move fails when the destination exists.
            // On a failed copy the backup is restored only when the target is absent.
            var backup = targetExe + ".bak";
            try
            {
                if (File.Exists(targetExe))
                {
                    if (File.Exists(backup))
                        File.Delete(backup);
                    File.Move(targetExe, backup);
                }

                File.Copy(extracted, targetExe, overwrite: true);
            }
            catch
            {
                if (File.Exists(backup) && !File.Exists(targetExe))
                    File.Move(backup, targetExe);
                throw;
            }

            // Every other file in the folder holding the extracted kopia.exe is copied flat into
            // the target folder; subfolders are not, and kopia.exe itself is skipped because it
            // was already placed.
            var extractedDir = Path.GetDirectoryName(extracted)!;
            foreach (var dllOrExe in Directory.EnumerateFiles(extractedDir))
            {
                var name = Path.GetFileName(dllOrExe);
                if (name.Equals("kopia.exe", StringComparison.OrdinalIgnoreCase))
                    continue;
                File.Copy(dllOrExe, Path.Combine(targetDir, name), overwrite: true);
            }

            // The server is restarted only when auto-start is configured; otherwise the returned
            // message asks for a manual restart.
            if (_kopiaOptions.Value.AutoStartServer)
                await _supervisor.EnsureRunningAsync(ct);

            var expected = payload?.ExpectedVersion;
            return string.IsNullOrWhiteSpace(expected)
                ? $"Kopia aggiornato in {targetExe}. Riavvia KopiaUI/server se non gestito dall'agent."
                : $"Kopia aggiornato a {expected} in {targetExe}.";
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            throw new InvalidOperationException(AgentErrorFormatter.Format(ex, "Aggiornamento Kopia fallito"), ex);
        }
        finally
        {
            try
            {
                Directory.Delete(work, recursive: true);
            }
            catch
            {
                // ignore
            }
        }
    }

    /// <summary>
    /// An override URL is fetched with its own HttpClient (15 minute timeout) and streamed into the
    /// destination file, which File.Create truncates if present. Failures are wrapped with the
    /// package kind and URL, while cancellation passes through. Without an override, the Hub
    /// download is called with the enrolled agent's id and key.
    /// </summary>
    private async Task DownloadPackageAsync(AgentPersistedState state, string kind, string? overrideUrl, string destPath, CancellationToken ct)
    {
        if (!string.IsNullOrWhiteSpace(overrideUrl))
        {
            try
            {
                using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(15) };
                await using var stream = await http.GetStreamAsync(overrideUrl, ct);
                await using var fs = File.Create(destPath);
                await stream.CopyToAsync(fs, ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                throw new InvalidOperationException(AgentErrorFormatter.Format(ex, $"Download pacchetto {kind} da {overrideUrl}"), ex);
            }

            return;
        }

        await _hub.DownloadUpdatePackageAsync(state.AgentId, state.ApiKey, kind, destPath, ct);
    }

    /// <summary>
    /// Each kopia process is killed with its whole process tree and given up to 8 s to exit. Errors
    /// such as a process that already exited are ignored so the remaining processes are still
    /// handled.
    /// </summary>
    private static void TryStopKopiaProcesses()
    {
        foreach (var process in Process.GetProcessesByName("kopia"))
        {
            try
            {
                process.Kill(entireProcessTree: true);
                process.WaitForExit(8000);
            }
            catch
            {
                // ignore
            }
        }
    }

    /// <summary>
    /// Directories are created first so that empty ones also exist in the destination, then files
    /// are copied with overwrite. The reserved-path check runs on each file's own relative path, so
    /// a skipped folder's files are skipped too.
    /// </summary>
    private static void CopyDirectory(string source, string dest, bool skipReserved = false)
    {
        Directory.CreateDirectory(dest);
        foreach (var dir in Directory.EnumerateDirectories(source, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(source, dir);
            if (skipReserved && IsReservedUpdatePath(relative))
                continue;
            Directory.CreateDirectory(Path.Combine(dest, relative));
        }

        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(source, file);
            if (skipReserved && IsReservedUpdatePath(relative))
                continue;
            var target = Path.Combine(dest, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target, overwrite: true);
        }
    }

    /// <summary>
    /// Only top-level paths match. For example, "state\agent.json" normalizes to "state/agent.json"
    /// and is reserved, but "sub/state/x" is not.
    /// </summary>
    private static bool IsReservedUpdatePath(string relative)
    {
        var normalized = relative.Replace('\\', '/').Trim('/');

        if (normalized.Equals("appsettings.Development.json", StringComparison.OrdinalIgnoreCase))
            return true;

        if (normalized.Equals("state", StringComparison.OrdinalIgnoreCase)
            || normalized.StartsWith("state/", StringComparison.OrdinalIgnoreCase))
            return true;

        return false;
    }
}
