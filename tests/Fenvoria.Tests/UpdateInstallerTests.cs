/*
 * Runs UpdateInstaller.RunAsync against a zip served by the loopback server and follows its
 * reported stages. With the right SHA-256 it downloads, verifies, extracts and reaches
 * relaunching, where the test cancels before anything is replaced; with a wrong digest it stops
 * with a checksum error before extracting. Both tests delete the installer's work folder
 * afterwards.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using Fenvoria.Update;
using Xunit;

namespace Fenvoria.Tests;

[Collection("Loopback")]
public class UpdateInstallerTests
{
    // Where the installer unpacks the package (its fixed temporary folder).
    private static readonly string WorkDir = Path.Combine(Path.GetTempPath(), "Fenvoria-update");

    [Fact]
    public async Task RunAsync_DownloadsVerifiesAndExtractsBeforeTheRelaunch()
    {
        var zip = BuildPackage();
        var stages = new List<string>();
        string? extracted = null;
        // Cancelling at "relaunching" stops the installer before its script could replace this test's folder.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        var progress = new Recorder(p =>
        {
            // Download progress can be reported many times per stage, so only changes of stage are
            // recorded.
            if (stages.LastOrDefault() != p.Stage) stages.Add(p.Stage);
            if (p.Stage != "relaunching") return;
            var file = Path.Combine(WorkDir, "files", "Fenvoria.txt");
            // The extracted file is read at the moment relaunching is reported, before cancelling.
            extracted = File.Exists(file) ? File.ReadAllText(file) : null;
            cts.Cancel();
        });
        try
        {
            await Assert.ThrowsAnyAsync<OperationCanceledException>(
                () => Install(zip, Convert.ToHexString(SHA256.HashData(zip)).ToLowerInvariant(), progress, cts.Token));
        }
        finally
        {
            if (Directory.Exists(WorkDir)) Directory.Delete(WorkDir, recursive: true);
        }

        Assert.Equal(["downloading", "verifying", "extracting", "relaunching"], stages);
        Assert.Equal("new program", extracted);
    }

    [Fact]
    public async Task RunAsync_WrongChecksumStopsBeforeExtracting()
    {
        var zip = BuildPackage();
        var stages = new List<string>();
        var progress = new Recorder(p => stages.Add(p.Stage));
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        try
        {
            var ex = await Assert.ThrowsAsync<UpdateInstaller.UpdateException>(
                () => Install(zip, new string('a', 64), progress, cts.Token));
            Assert.Equal("checksum", ex.Kind);
            Assert.DoesNotContain("extracting", stages);
            Assert.DoesNotContain("relaunching", stages);
            Assert.False(Directory.Exists(Path.Combine(WorkDir, "files")));
        }
        finally
        {
            if (Directory.Exists(WorkDir)) Directory.Delete(WorkDir, recursive: true);
        }
    }

    private static async Task Install(byte[] zip, string sha256, IProgress<UpdateInstaller.Progress> progress, CancellationToken ct)
    {
        // The handler ignores the path and always sends the package, setting ContentLength64 so
        // the download's length is known.
        LoopbackServer.Handler = async ctx =>
        {
            ctx.Response.ContentLength64 = zip.Length;
            await ctx.Response.OutputStream.WriteAsync(zip);
        };
        var manifest = new ReleaseManifest { Version = "9.0.0", DownloadUrl = LoopbackServer.Base + "/update.zip", Sha256 = sha256 };
        await UpdateInstaller.RunAsync(manifest, progress, ct);
    }

    private static byte[] BuildPackage()
    {
        using var buffer = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable after the archive is disposed, and disposing the
        // archive at the end of this block writes the zip's closing records before ToArray copies
        // the bytes.
        using (var archive = new ZipArchive(buffer, ZipArchiveMode.Create, leaveOpen: true))
        {
            using var entry = archive.CreateEntry("Fenvoria.txt").Open();
            entry.Write(Encoding.UTF8.GetBytes("new program"));
        }
        return buffer.ToArray();
    }

    // Progress<T> reports on the thread pool, after the installer has moved on; this reports inline.
    private sealed class Recorder(Action<UpdateInstaller.Progress> onReport) : IProgress<UpdateInstaller.Progress>
    {
        public void Report(UpdateInstaller.Progress value) => onReport(value);
    }
}
