using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using Fenvoria.I18n;
using Fenvoria.Logging;
using Fenvoria.Settings;

namespace Fenvoria.Update;

/// <summary>
/// Installs the release a manifest describes: downloads the package zip to a temporary folder,
/// checks its SHA-256, extracts it, and starts a hidden script that waits for this process to
/// exit, copies the new files over the program folder and starts the program again. The caller
/// shuts the program down once <see cref="RunAsync"/> returns.
///
/// <para>The package zip holds the program folder's contents at its root. The user data folder
/// (<c>data\</c> under the program folder, see AppPaths) is never written: a <c>data</c> folder
/// in the package is left out of the copy.</para>
/// </summary>
public static class UpdateInstaller
{
    /// <summary>Fraction is 0 to 1; Stage is "downloading", "verifying", "extracting" or "relaunching".</summary>
    public readonly record struct Progress(double Fraction, string Stage);

    /// <summary>An install step failed; Kind is "download", "checksum", "extract" or "relaunch".</summary>
    public sealed class UpdateException(string kind, string message, Exception? inner = null) : Exception(message, inner)
    {
        public string Kind { get; } = kind;
    }

    // One fixed folder, emptied at the start of every run, so an earlier failed run leaves nothing
    // behind for long; the script removes it after a successful copy.
    private static readonly string WorkDir = Path.Combine(Path.GetTempPath(), "Fenvoria-update");

    // Run by cmd: %1 is this process's id, %2 the program folder, %3 the program to start again.
    // Paths come in as arguments rather than in the script text, so folder names in any language
    // pass unchanged. ping is the wait because timeout needs console input, which a hidden script
    // started from a window program lacks.
    private const string Script = """
        @echo off
        :wait
        tasklist /fi "PID eq %~1" /nh | find "%~1" >nul && (ping -n 2 127.0.0.1 >nul & goto wait)
        robocopy "%~dp0files" "%~2" /e /xd "%~dp0files\data" /r:10 /w:1 >nul
        start "" "%~3"
        rmdir /s /q "%~dp0"
        """;

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>
    /// Returns once the replacement script is running. Failures throw <see cref="UpdateException"/>;
    /// cancellation throws OperationCanceledException, at the latest just before the script starts.
    /// </summary>
    public static async Task RunAsync(ReleaseManifest manifest, IProgress<Progress> progress, CancellationToken ct)
    {
        var i18n = LocalizationManager.Instance;
        var zipPath = Path.Combine(WorkDir, "package.zip");
        var filesDir = Path.Combine(WorkDir, "files");

        progress.Report(new Progress(0, "downloading"));
        try
        {
            if (Directory.Exists(WorkDir)) Directory.Delete(WorkDir, recursive: true);
            Directory.CreateDirectory(WorkDir);
            using var resp = await Http.GetAsync(manifest.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            resp.EnsureSuccessStatusCode();
            var total = resp.Content.Headers.ContentLength;
            await using var source = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            await using var file = File.Create(zipPath);
            var buffer = new byte[81920];
            long done = 0;
            int read;
            while ((read = await source.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
            {
                await file.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                done += read;
                // Without a Content-Length the bar stays at 0 until verifying.
                if (total > 0) progress.Report(new Progress((double)done / total.Value, "downloading"));
            }
        }
        // A timeout is a TaskCanceledException too; only the caller's token makes it a cancellation.
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            throw new UpdateException("download", string.Format(i18n.LookupString("Update_Error_Download_Format"), ex.Message), ex);
        }

        progress.Report(new Progress(1, "verifying"));
        string actual;
        await using (var file = File.OpenRead(zipPath))
        {
            actual = Convert.ToHexString(await SHA256.HashDataAsync(file, ct).ConfigureAwait(false));
        }
        if (!actual.Equals(manifest.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            Log.Warn($"UpdateInstaller: SHA-256 {actual} does not match the manifest's {manifest.Sha256}");
            throw new UpdateException("checksum", i18n.LookupString("Update_Error_Checksum"));
        }

        progress.Report(new Progress(1, "extracting"));
        try
        {
            await ZipFile.ExtractToDirectoryAsync(zipPath, filesDir, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            throw new UpdateException("extract", string.Format(i18n.LookupString("Update_Error_Extract_Format"), ex.Message), ex);
        }

        progress.Report(new Progress(1, "relaunching"));
        // Last point of return: once the script runs, the program folder is replaced when this process exits.
        ct.ThrowIfCancellationRequested();
        try
        {
            var scriptPath = Path.Combine(WorkDir, "install.cmd");
            File.WriteAllText(scriptPath, Script.ReplaceLineEndings("\r\n"));
            // No trailing separator: cmd would read "dir\" followed by a quote as an escaped quote.
            var programDir = Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory);
            var program = Environment.ProcessPath ?? Path.Combine(programDir, "Fenvoria.exe");
            Log.Info($"UpdateInstaller: installing {manifest.Version} into {programDir} after process {Environment.ProcessId} exits");
            // In the installed mode the program folder is not writable, so the script runs elevated;
            // a declined prompt throws here.
            var elevate = !AppPaths.IsPortable;
            // cmd /c strips the outer pair of quotes, leaving the quoted script path and arguments.
            Process.Start(new ProcessStartInfo("cmd.exe", $"/c \"\"{scriptPath}\" {Environment.ProcessId} \"{programDir}\" \"{program}\"\"")
            {
                UseShellExecute = elevate,
                Verb = elevate ? "runas" : "",
                WindowStyle = ProcessWindowStyle.Hidden,
                CreateNoWindow = true,
            });
        }
        catch (Exception ex)
        {
            throw new UpdateException("relaunch", string.Format(i18n.LookupString("Update_Error_Relaunch_Format"), ex.Message), ex);
        }
    }
}
