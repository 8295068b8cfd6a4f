using System.Diagnostics;
using ControllerMapper.Core.Timing;

namespace ControllerMapper.Tests.Core;

public sealed class HighResolutionPollingLoopTests
{
    [Fact]
    public void TicksByItselfAboutEveryPeriodAndDisposeWaitsForTheRunningTick()
    {
        var ticks = 0;
        var inTick = false;
        using var slowTick = new ManualResetEventSlim();
        var clock = Stopwatch.StartNew();
        var loop = new HighResolutionPollingLoop(() =>
        {
            if (Interlocked.Increment(ref ticks) != 50)
            {
                return;
            }

            Volatile.Write(ref inTick, true);
            slowTick.Set();
            Thread.Sleep(50);
            Volatile.Write(ref inTick, false);
        }, TimeSpan.FromMilliseconds(1), "Test loop");

        Assert.True(slowTick.Wait(TimeSpan.FromSeconds(2)));
        // 50 ticks of 1 ms; a loop waiting in Windows' default 15.6 ms steps would need 0.8 s.
        Assert.True(clock.ElapsedMilliseconds < 500, $"50 ticks took {clock.ElapsedMilliseconds} ms");
        loop.Dispose();
        Assert.False(Volatile.Read(ref inTick));
        var afterDispose = Volatile.Read(ref ticks);
        Thread.Sleep(20);
        Assert.Equal(afterDispose, Volatile.Read(ref ticks));
    }
}
