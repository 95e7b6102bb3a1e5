/*
 * Runs as a single instance that listens on a named pipe and records the time of each successful
 * read as a heartbeat. A background loop checks that time every half second. Once ten seconds pass
 * without a read, it calls JawsManager.EnableKeyHook and exits the process. The pipe loop builds a
 * new server after each disconnect, and cancellation stops both loops.
 */
using System;
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace SokobanHelper
{
    internal static class Program
    {
        static async Task<int> Main()
        {
            if (IsAnotherInstanceRunning())
                return 0;

            var lastPingUtc = DateTime.UtcNow;

            using var cts = new CancellationTokenSource();

            // The monitor reads lastPingUtc through this closure, so it sees the same captured
            // variable that the pipe loop updates.
            var monitorTask = MonitorHeartbeatsAsync(
                getLastPingUtc: () => lastPingUtc,
                timeoutSeconds: 10,
                onTimeout: () =>
                {
                    JawsManager.EnableKeyHook();
                    // Exit ends the process from the monitor task, so Main never returns normally
                    // on timeout.
                    Environment.Exit(0);
                },
                token: cts.Token
            );

            try
            {
                while (!cts.IsCancellationRequested)
                {
                    // A fresh server is created on each pass, and the one-instance limit allows
                    // only one client at a time.
                    using var server = new NamedPipeServerStream(
                        pipeName: "SokobanHeartbeatPipe",
                        direction: PipeDirection.In,
                        maxNumberOfServerInstances: 1,
                        transmissionMode: PipeTransmissionMode.Message,
                        options: PipeOptions.Asynchronous
                    );

                    try
                    {
                        await server.WaitForConnectionAsync(cts.Token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }
                    catch
                    {
                        // Any other connection failure drops this server and retries with a new
                        // one.
                        continue;
                    }

                    var buffer = new byte[256];
                    try
                    {
                        while (server.IsConnected && !cts.IsCancellationRequested)
                        {
                            int read = await server.ReadAsync(buffer, 0, buffer.Length, cts.Token).ConfigureAwait(false);
                            // Zero bytes means the client closed its end, so the loop goes back to
                            // wait for a new connection.
                            if (read <= 0) break;

                            // The message contents are ignored, and any nonzero read counts as a
                            // heartbeat.
                            lastPingUtc = DateTime.UtcNow;
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }
                    catch
                    {
                        // 接続中の切断やエラーは次ループへ
                    }
                }
            }
            finally
            {
                // Cancelling interrupts the monitor's delay so the await below finishes, and its
                // cancellation exception is swallowed.
                cts.Cancel();
                try { await monitorTask.ConfigureAwait(false); } catch { }
            }

            return 0;
        }

        static bool IsAnotherInstanceRunning()
        {
            // Matches by name, so any other process called SokobanHelper counts as another
            // instance.
            var procs = Process.GetProcessesByName("SokobanHelper");
            int self = Process.GetCurrentProcess().Id;
            foreach (var p in procs)
                if (p.Id != self)
                    return true;
            return false;
        }

        static async Task MonitorHeartbeatsAsync(
            Func<DateTime> getLastPingUtc,
            int timeoutSeconds,
            Action onTimeout,
            CancellationToken token
        )
        {
            var timeout = TimeSpan.FromSeconds(timeoutSeconds);
            while (!token.IsCancellationRequested)
            {
                // With a ping at t=0 and checks every 0.5 s, this first fires at t=10.0, when the
                // difference reaches the timeout.
                if ((DateTime.UtcNow - getLastPingUtc()) >= timeout)
                {
                    onTimeout();
                    // Waits one second after the callback, then stops checking, so the timeout
                    // fires at most once.
                    await Task.Delay(1000, token).ConfigureAwait(false);
                    break;
                }

                await Task.Delay(500, token).ConfigureAwait(false);
            }
        }
    }
}
