/*
 * Runs the updater end to end against a small HTTP server built on a TcpListener, then checks what
 * it left in the temp folder. The server answers the first connection with 503 and the second with
 * the zip, so the files appear only if RunAsync retries the download. The zip holds a file with a
 * Latin-1 encoded name, a nested map file and an entry whose path starts with "../". The test
 * asserts that the names are extracted correctly, that nothing is written outside the package
 * folder, that the script exists, and that the log lacks two messages.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Updater;
using Xunit;

namespace Sokoban.Tests;

public class UpdaterTests
{
    [Fact]
    public async Task RunAsync_RetriesDownload_ExtractsWindows1250Names_WritesScript_AndFailsWhenScriptCannotStart()
    {
        // A fresh LocalApplicationData, so that the log folder does not exist yet.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory().FullName);
        Logger.Initialize();

        // Latin-1 writes the bytes that windows-1250 reads back as "Hráč.txt".
        var zip = new MemoryStream();
        // leaveOpen is true so the MemoryStream stays usable for ToArray after the archive is
        // disposed. Disposing the archive writes the zip's central directory.
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true, Encoding.Latin1))
        {
            foreach (var (name, text) in new[] { ("Sokoban/Hráè.txt", "hráč"), ("Sokoban/Data/maps/suscik.skn", "mapa"), ("../outside.txt", "ven") })
            {
                using var writer = new StreamWriter(archive.CreateEntry(name).Open());
                writer.Write(text);
            }
        }

        // The update server: 503 first, the zip on the retry.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var server = Task.Run(async () =>
        {
            foreach (var ok in new[] { false, true })
            {
                using var client = await listener.AcceptTcpClientAsync();
                var stream = client.GetStream();
                var reader = new StreamReader(stream);
                // Reads header lines until the blank line that ends them, or until end of stream,
                // where ReadLineAsync returns null.
                while (!string.IsNullOrEmpty(await reader.ReadLineAsync())) { }
                var body = ok ? zip.ToArray() : Array.Empty<byte>();
                var status = ok ? "200 OK" : "503 Service Unavailable";
                // Connection: close, together with disposing the client, makes the retry arrive on
                // a new connection, which the second accept receives.
                await stream.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 {status}\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n"));
                await stream.WriteAsync(body);
            }
        });

        // The elevated script cannot start here, so the update must end in Error(), whose message box the tests cannot load.
        await Record.ExceptionAsync(() => SokobanUpdater.RunAsync($"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/package.zip"));
        // The server task finishes only after it has served both connections.
        await server.WaitAsync(TimeSpan.FromSeconds(5));
        listener.Stop();

        var tempRoot = Path.Combine(Path.GetTempPath(), "SokobanUpdater", Process.GetCurrentProcess().ProcessName);
        var package = Path.Combine(tempRoot, "Extracted", "Sokoban");
        Assert.Equal("hráč", File.ReadAllText(Path.Combine(package, "Hráč.txt")));
        Assert.Equal("mapa", File.ReadAllText(Path.Combine(package, "Data", "maps", "suscik.skn")));
        // Extracting "../outside.txt" relative to the Extracted folder would place the file here.
        Assert.False(File.Exists(Path.Combine(tempRoot, "outside.txt")));
        Assert.True(File.Exists(Path.Combine(tempRoot, "_postupdate.cmd")));
        var log = File.ReadAllText(Path.Combine(Logger.GetAppDataPath(), "Updater.log"));
        Assert.DoesNotContain("Pokus o ukončení Sokobana", log);
        Assert.DoesNotContain("Aktualizace hotova", log);
    }
}
