/*
 * Downloads a zip package from the URL given as the first command-line argument and extracts it
 * into a temp folder named after the process. It then hands the file replacement to a generated
 * batch script, run elevated through cmd.exe. RunFromCommandLineAsync checks the arguments and
 * calls RunAsync, which runs the sequence: clear temp, download with retries, validate and
 * extract, write and start the script, stop running game processes. The script replaces nothing
 * until it can delete updater.exe, which the running updater prevents. Failures go through Error,
 * which logs, shows a message box, removes the temp folder and exits.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace Updater;

public static class SokobanUpdater
{
    public static Task RunFromCommandLineAsync(CancellationToken cancellationToken = default)
    {
        // Logging is set up first because every later step logs. args[0] is the program itself, so
        // a missing or blank args[1] exits with code 0 before RunAsync runs.
        Logger.Initialize();
        var args = Environment.GetCommandLineArgs();
        if (args.Length < 2 || string.IsNullOrWhiteSpace(args[1]))
        {
            Logger.Log("Nesprávné argumenty");
            Environment.Exit(0);
        }
        return RunAsync(args[1], cancellationToken);
    }

    /// <summary>
    /// Entry point.
    /// </summary>
    public static async Task RunAsync(string zipUrl, CancellationToken cancellationToken = default)
    {
        // baseDir is the install folder the script empties and refills. tempRoot is keyed by
        // process name, so every run reuses and first wipes the same folder.
        var baseDir = AppContext.BaseDirectory; // location of the running updater
        var updaterName = Process.GetCurrentProcess().ProcessName;
        var tempRoot = Path.Combine(Path.GetTempPath(), "SokobanUpdater", updaterName);
        var newFilesDir = Path.Combine(tempRoot, "Download");
        var extractDir = Path.Combine(tempRoot, "Extracted");
        var zipPath = Path.Combine(tempRoot, "package.zip");
        var postScriptPath = Path.Combine(tempRoot, "_postupdate.cmd");
        var updaterExePath = Path.Combine(AppContext.BaseDirectory, "updater.exe");
        var httpClient = CreateHttpClient();

        try
        {
            Logger.Log("Stahuji aktualizaci");

            // Ensure empty temp
            TryDeleteDirectory(tempRoot);
            // These folders are created right after the wipe because ExtractZipWithEncoding needs
            // extractDir to exist.
            Directory.CreateDirectory(newFilesDir);
            Directory.CreateDirectory(extractDir);

            // Download zip with retries/backoff
            const int maxAttempts = 6;
            int attempt = 0;
            Uri url = new Uri(zipUrl);
            // Each pass sends one GET and success breaks out. A transient failure before the sixth
            // attempt waits and retries. Any other failure, or any failure on attempt 6, leaves
            // the loop by exception to the outer catch.
            while (true)
            {
                attempt++;
                try
                {
                    using var req = new HttpRequestMessage(HttpMethod.Get, url);
                    // ResponseHeadersRead returns once the headers arrive, so the body streams to
                    // disk instead of being buffered. A non-success status throws
                    // HttpRequestException, which counts as transient.
                    using var res = await httpClient.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
                    res.EnsureSuccessStatusCode();

                    // FileMode.Create truncates any partial file from a failed attempt, so each
                    // retry writes the zip from byte zero. The buffer is 1 << 16 = 65536 bytes.
                    await using var fs = new FileStream(zipPath, FileMode.Create, FileAccess.Write, FileShare.None, bufferSize: 1 << 16);
                    await res.Content.CopyToAsync(fs, cancellationToken).ConfigureAwait(false);
                    break; // success
                }
                catch (Exception ex) when (attempt < maxAttempts && IsTransient(ex))
                {
                    // exponential backoff 1s,2s,4s,8s,16s
                    var delayMs = (int)Math.Pow(2, attempt - 1) * 1000;
                    // The delay depends on the attempt that just failed: attempt 1 gives 2^0*1000
                    // = 1000 ms and attempt 5 gives 16000 ms. Attempt 6 never gets here because
                    // the filter rejects it.
                    await Task.Delay(delayMs, cancellationToken).ConfigureAwait(false);
                }
            }

            // Validate ZIP container quickly by opening it
            try
            {
                // Opening the archive reads its central directory, so a truncated or non-zip file
                // fails here and Error exits before extraction.
                using (var check = ZipFile.OpenRead(zipPath)) { }
            }
            catch (Exception ex)
            {
                Error(tempRoot, ex);
            }
            // GetEncoding can only return windows-1250 after the code-pages provider is
            // registered. Without it the call throws.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            ExtractZipWithEncoding(zipPath, extractDir,  Encoding.GetEncoding("windows-1250"));

            // Determine extracted payload root: handle single top-level folder case
            string srcRoot = extractDir;
            // Example: a zip whose only top-level item is folder X extracts to Extracted\X.
            // srcRoot then becomes Extracted\X, and the script copies the contents of X, not X
            // itself. A top-level file or a second folder keeps extractDir.
            var dirs = Directory.GetDirectories(extractDir);
            var files = Directory.GetFiles(extractDir);
            if (dirs.Length == 1 && files.Length == 0)
            {
                srcRoot = dirs[0];
            }

            // Write post-update script
            var script = BuildPostUpdateScript(
                dstBaseDir: baseDir,
                srcExtractDir: srcRoot,
                updaterExePath: updaterExePath,
                tempRoot: tempRoot
            );
            // Only the fixed script text is written as ASCII. The paths reach the script as
            // command-line arguments and are never encoded into the file.
            await File.WriteAllTextAsync(postScriptPath, script, Encoding.ASCII, cancellationToken).ConfigureAwait(false);

            // Spust kopírovací .cmd  
            RunScript(baseDir, tempRoot, srcRoot, updaterExePath, postScriptPath);

            Logger.Log("Pokus o ukončení Sokobana");
            //Pokusí se ukončit Sokobana, pokud běží.
            try
            {
                // This runs after the script has started but before this process exits. The script
                // waits on updater.exe first, so the game is stopped before any of its files are
                // deleted.
                foreach (var proc in Process.GetProcessesByName("Sokoban"))
                {
                    // Try graceful close first
                    if (proc.MainWindowHandle != IntPtr.Zero)
                    {
                        // CloseMainWindow only sends a close request, so the 3 second wait gives
                        // the process time to exit before HasExited is checked.
                        _ = proc.CloseMainWindow();
                        proc.WaitForExit(3000);
                    }

                    // If still running, force kill
                    if (!proc.HasExited)
                    {
                        try
                        {
                            // Kill with entireProcessTree also ends child processes. A failure is
                            // logged and the loop moves on to the next process.
                            proc.Kill(entireProcessTree: true);
                            proc.WaitForExit(3000);
                        }
                        catch (Exception killEx)
                        {
                            Logger.Log($"Chyba: {killEx}");
                        }
                    }
                }
            }
            catch { /* ignore if not running */ }

            Logger.Log("Aktualizace hotova");
            
        }
        catch (Exception ex)
        {
            // Everything thrown above ends here and exits the process, including a cancelled UAC
            // prompt rethrown by RunScript and a download failure that was not retried.
            Error(tempRoot, ex);
        }
    }

    /// <summary>
    /// The runas verb needs UseShellExecute and raises a UAC prompt. The four quoted arguments
    /// become %~1 to %~4 in the script. Because cmd /c strips the first and last quote of a command
    /// that starts with a quote, the whole line gets an extra pair so each path stays quoted.
    /// </summary>
    private static void RunScript(string baseDir, string tempRoot, string extractDir, string updaterExePath, string scriptPath)
    {
        Logger.Log("Spouštím skript");
        
        // Run post-update script elevated (the updater.exe will be released when it exits)
        var psi = new ProcessStartInfo
        {
            FileName = "cmd.exe",
            // Pass SRC, UPD, TMPROOT and DST
            Arguments = $"/c \"\"{scriptPath}\" \"{extractDir}\" \"{updaterExePath}\" \"{tempRoot}\" \"{baseDir}\"\"",
            WorkingDirectory = baseDir,
            UseShellExecute = true,
            Verb = "runas",
            CreateNoWindow = false,
            WindowStyle = ProcessWindowStyle.Normal
        };
        try
        {
            // Process.Start returns without waiting for the script, so RunAsync goes on while the
            // script polls updater.exe.
            Process.Start(psi);
        }
        catch (Exception ex)
        {
            Logger.Log("Spuštění selhalo / UAC zrušeno: " + ex.Message);
            throw;
        }
    }

    /// <summary>
    /// Redirects are followed and compressed bodies are decoded. HTTP/1.1 is requested, and a lower
    /// version is allowed. A request over the 10 minute Timeout throws TaskCanceledException, which
    /// IsTransient accepts.
    /// </summary>
    private static HttpClient CreateHttpClient()
    {
        var handler = new SocketsHttpHandler
        {
            AllowAutoRedirect = true,
            AutomaticDecompression = DecompressionMethods.All,
            ConnectTimeout = TimeSpan.FromSeconds(30),
            PooledConnectionLifetime = TimeSpan.FromMinutes(5)
        };

        var client = new HttpClient(handler)
        {
            Timeout = TimeSpan.FromMinutes(10),
            DefaultRequestVersion = HttpVersion.Version11,
            DefaultVersionPolicy = HttpVersionPolicy.RequestVersionOrLower
        };

        client.DefaultRequestHeaders.UserAgent.ParseAdd("SokobanUpdater/1.0 (+https://updates.example)");
        client.DefaultRequestHeaders.Accept.ParseAdd("*/*");

        return client;
    }


    /// <summary>
    /// EnsureSuccessStatusCode throws HttpRequestException, so an HTTP 404 is retried just like a
    /// dropped connection. Any other exception type propagates at once.
    /// </summary>
    private static bool IsTransient(Exception ex) =>
    ex is HttpRequestException ||
    ex is IOException ||
    ex is TaskCanceledException;




    /// <summary>
    /// Never returns: after the message box is dismissed, Environment.Exit ends the process with
    /// code 0, so no caller code runs after it.
    /// </summary>
    private static void Error(string tempRoot, Exception exception)
    {
        Logger.Log($"Chyba: {exception}");
        MessageBox.Show("Chyba", "Aktualizace se nezdařila", MessageBoxButton.OK, MessageBoxImage.Error);
        TryDeleteDirectory(tempRoot);
        Environment.Exit(0);
    }

    private static string BuildPostUpdateScript(string dstBaseDir, string srcExtractDir, string updaterExePath, string tempRoot)
    {
        // Script logic:
        // 1) Wait until updater.exe is released (self-update friendly)
        // 2) Delete everything in dstBaseDir except folder "Data"
        // 3) Copy extracted content over base dir (except "Data")
        // 4) After $dst copy: copy Data\maps\suscik.skn and Data\sounds from the package into $dst\Data
        // 5) Start Sokoban.exe
        // 6) Delete the temp file and this script
        var sb = new StringBuilder();
        sb.AppendLine("@echo off");
        sb.AppendLine("setlocal EnableExtensions EnableDelayedExpansion");
        sb.AppendLine("rem Args: %~1=SRC, %~2=UPD, %~3=TMPROOT, %~4=DST");
        // %~4 strips the quotes that RunScript added. The set "VAR=value" form keeps trailing
        // spaces out of the value.
        sb.AppendLine("set \"DST=%~4\"");
        sb.AppendLine("set \"SRC=%~1\"");
        sb.AppendLine("set \"UPD=%~2\"");
        sb.AppendLine("set \"TMPROOT=%~3\"");
        sb.AppendLine();
        sb.AppendLine("rem Wait for updater.exe to be released");
        sb.AppendLine(":wait_upd");
        // del fails on an executable that is running, so the file stays and the loop sleeps one
        // second before trying again. If updater.exe is absent, the loop ends at once.
        sb.AppendLine("del /f /q \"%UPD%\" >nul 2>&1");
        sb.AppendLine("if exist \"%UPD%\" (");
        sb.AppendLine("  timeout /t 1 /nobreak >nul");
        sb.AppendLine("  goto wait_upd");
        sb.AppendLine(")");
        sb.AppendLine();
        // dir /a:-d /b lists only top-level file names, and delims= keeps names with spaces whole.
        // Each file is deleted unless it is the script or one of the two uninstaller files.
        sb.AppendLine("for /f \"delims=\" %%F in ('dir /a:-d /b \"%DST%\"') do (");
        sb.AppendLine("    if /I not \"%%~nxF\"==\"_postupdate.cmd\" if /I not \"%%~nxF\"==\"unins000.exe\" if /I not \"%%~nxF\"==\"unins000.dat\" del /f /q \"%DST%\\%%F\" >nul 2>&1");
        sb.AppendLine(")");
        sb.AppendLine("rem Delete directories in destination except Data");
        // for /d walks the top-level folders, and every one except Data is removed, so Data keeps
        // what it holds.
        sb.AppendLine("for /d %%D in (\"%DST%\\*\") do (");
        sb.AppendLine("  if /I not \"%%~nxD\"==\"Data\" rmdir /s /q \"%%D\" >nul 2>&1");
        sb.AppendLine(")");
        sb.AppendLine();
        sb.AppendLine("rem Copy top-level files from SRC root to DST root");
        // Files go over with copy. Folders go over with robocopy /E, so nested and empty
        // subfolders come too, and /R:2 /W:1 limits retries on a locked file to two, one second
        // apart.
        sb.AppendLine("for /f \"delims=\" %%F in ('dir /a:-d /b \"%SRC%\"') do (");
        sb.AppendLine("  copy /y \"%SRC%\\%%F\" \"%DST%\\\" >nul");
        sb.AppendLine(")");
        sb.AppendLine();
        sb.AppendLine("rem Copy each top-level directory except Data (recursive)");
        sb.AppendLine("for /d %%D in (\"%SRC%\\*\") do (");
        sb.AppendLine("  if /I not \"%%~nxD\"==\"Data\" (");
        sb.AppendLine("    robocopy \"%%~fD\" \"%DST%\\%%~nxD\" /E /R:2 /W:1 /NFL /NDL /NP >nul");
        sb.AppendLine("  )");
        sb.AppendLine(")");
        sb.AppendLine();
        sb.AppendLine("rem Copy Data\\maps\\suscik.skn from package into preserved Data");
        // The package's Data folder is never copied as a whole. Only this map file and the sounds
        // folder are merged into the kept Data. mkdir runs first because copy does not create a
        // missing folder.
        sb.AppendLine("if exist \"%SRC%\\Data\\maps\\suscik.skn\" (");
        sb.AppendLine("  if not exist \"%DST%\\Data\\maps\" mkdir \"%DST%\\Data\\maps\"");
        sb.AppendLine("  copy /y \"%SRC%\\Data\\maps\\suscik.skn\" \"%DST%\\Data\\maps\\\" >nul");
        sb.AppendLine(")");
        sb.AppendLine();
        sb.AppendLine("rem Copy Data\\sounds folder from package into destination Data");
        sb.AppendLine("if exist \"%SRC%\\Data\\sounds\" (");
        sb.AppendLine("  if not exist \"%DST%\\Data\" mkdir \"%DST%\\Data\"");
        sb.AppendLine("  robocopy \"%SRC%\\Data\\sounds\" \"%DST%\\Data\\sounds\" /E /R:2 /W:1 /NFL /NDL /NP >nul");
        sb.AppendLine(")");
        sb.AppendLine();
        sb.AppendLine("rem Start Sokoban");
        sb.AppendLine("if exist \"%DST%\\Sokoban.exe\" (");
        // start treats its first quoted argument as a window title, so the empty "" keeps the exe
        // path from being taken as the title.
        sb.AppendLine("  start \"\" \"%DST%\\Sokoban.exe\"");
        sb.AppendLine(")");
        sb.AppendLine();
        sb.AppendLine("rem Cleanup temp extraction");
        sb.AppendLine("rmdir /s /q \"%TMPROOT%\" >nul 2>&1");
        sb.AppendLine();
        sb.AppendLine("rem Delete this script");
        // start /b hands the deletion to a separate cmd, so the process still reading this batch
        // file does not delete it itself.
        sb.AppendLine("start \"\" /b cmd /c del /q \"%~f0\"");
        sb.AppendLine("endlocal");
        sb.AppendLine("exit /b 0");
        return sb.ToString();
    }




    /// <summary>
    /// Extrahuje obsah ZIP do zadaného adresáře a umožní specifikovat, které kódování použít pro jména položek.
    /// </summary>
    /// <param name="sourceZip">Cesta k ZIP souboru.</param>
    /// <param name="destinationDir">Cílový adresář pro extrakci. Musí existovat.</param>
    /// <param name="entryNameEncoding">Kódování, které se použije pro čtení názvů souborů uvnitř ZIPu (např. Encoding.UTF8, Encoding.GetEncoding(1250), Encoding.GetEncoding(850), Encoding.Default).</param>
    /// <exception cref="ArgumentException">Vyvoláno, pokud některá z předaných cest je prázdná nebo neplatná.</exception>
    /// <exception cref="InvalidDataException">Vyvoláno, pokud ZIP nelze interpretovat s daným kódováním.</exception>
    /// <exception cref="IOException">Vyvoláno při chybě čtení/zápisu souborů (např. není dostatek místa na disku).</exception>
    private static void ExtractZipWithEncoding(string sourceZip, string destinationDir, Encoding entryNameEncoding)
    {
        // entryNameEncoding decodes the entry names. With windows-1250, names stored in that code
        // page keep their accented characters.
        using (var fileStream = File.OpenRead(sourceZip))
        using (var archive = new ZipArchive(fileStream, ZipArchiveMode.Read, false, entryNameEncoding))
        {
            foreach (var entry in archive.Entries)
            {
                // GetFullPath collapses .. segments, so an entry named ..\x.txt resolves to the
                // parent of destinationDir.
                var destPath = Path.GetFullPath(Path.Combine(destinationDir, entry.FullName));

                // Path traversal protection
                var basePath = Path.GetFullPath(destinationDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                // basePath ends with a separator, so a sibling such as Extracted2 fails the prefix
                // test. Entries that resolve outside are skipped without being reported.
                if (!destPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
                    continue;

                // A trailing slash, or an empty Name (the part after the last slash), marks a
                // directory entry, so only the folder is created.
                if (entry.FullName.EndsWith("/", StringComparison.Ordinal) ||
                    entry.FullName.EndsWith("\\", StringComparison.Ordinal) ||
                    string.IsNullOrEmpty(entry.Name))
                {
                    Directory.CreateDirectory(destPath);
                    continue;
                }
                // Parent folders are created because an archive may list a file without its
                // directory entry. overwrite: true lets a later duplicate name replace the earlier
                // file.
                Directory.CreateDirectory(Path.GetDirectoryName(destPath)!);
                entry.ExtractToFile(destPath, overwrite: true);
                
            }
        }
    }

    /// <summary>
    /// Clearing the attributes first lets a read-only file be deleted. Any failure is swallowed and
    /// the file stays.
    /// </summary>
    private static void TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.SetAttributes(path, FileAttributes.Normal);
                File.Delete(path);
            }
        }
        catch { /* ignore */ }
    }

    /// <summary>
    /// Directory.Delete fails on read-only files, so every file in the tree is reset to Normal
    /// first. A failure anywhere leaves all or part of the folder in place with no error.
    /// </summary>
    private static void TryDeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path))
            {
                foreach (var f in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
                {
                    try { File.SetAttributes(f, FileAttributes.Normal); } catch { }
                }
                Directory.Delete(path, recursive: true);
            }
        }
        catch { /* ignore */ }
    }
}
