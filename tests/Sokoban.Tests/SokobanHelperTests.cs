/*
 * Exercises the heartbeat watchdog in SokobanHelper.Program by invoking the private static
 * MonitorHeartbeatsAsync through reflection, passing 1 as its second argument. With a last ping
 * two seconds old, the task must finish and call the timeout callback exactly once. With a ping
 * time that is always current, it must still be running after 1.5 seconds and end only by
 * cancellation, without any timeout.
 */
using System;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using SokobanHelper;
using Xunit;

namespace Sokoban.Tests;

public class SokobanHelperTests
{
    // Main cannot run on Linux (message-mode pipes), so the watchdog is reached directly.
    private static Task Monitor(Func<DateTime> getLastPingUtc, Action onTimeout, CancellationToken token) =>
        (Task)typeof(JawsManager).Assembly.GetType("SokobanHelper.Program")!
            .GetMethod("MonitorHeartbeatsAsync", BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, new object[] { getLastPingUtc, 1, onTimeout, token })!;

    [Fact]
    public async Task Watchdog_FiresOnceAfterSilence_AndNeverWhilePingsArrive()
    {
        int timeouts = 0;
        var stale = DateTime.UtcNow.AddSeconds(-2);
        // WaitAsync caps the wait at five seconds, so a watchdog that never returns fails the test
        // instead of hanging it.
        await Monitor(() => stale, () => timeouts++, CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal(1, timeouts);

        timeouts = 0;
        using var cts = new CancellationTokenSource();
        // The getter returns the current time on every call, so the last ping never looks old.
        var fresh = Monitor(() => DateTime.UtcNow, () => timeouts++, cts.Token);
        await Task.Delay(1500);
        Assert.False(fresh.IsCompleted);
        cts.Cancel();
        // ThrowsAnyAsync also accepts derived types such as TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => fresh);
        Assert.Equal(0, timeouts);
    }
}
