using ControllerMapper.Core.Timing;

namespace ControllerMapper.Tests.Core;

public sealed class HighResolutionPollingLoopTests
{
    [Fact]
    public void TicksByItselfAndDisposeWaitsForTheRunningTick()
    {
        var ticks = 0;
        var inTick = false;
        using var slowTick = new ManualResetEventSlim();
        var loop = new HighResolutionPollingLoop(() =>
        {
            // Only the 50th tick is slow, so Dispose lands while it runs; inTick being false right
            // after Dispose shows that Dispose waited for it.
            if (Interlocked.Increment(ref ticks) != 50)
            {
                return;
            }

            Volatile.Write(ref inTick, true);
            slowTick.Set();
            Thread.Sleep(50);
            Volatile.Write(ref inTick, false);
        }, TimeSpan.FromMilliseconds(1), "Test loop");

        // 50 ticks of 1 ms, with room for a loaded machine; a period taken for seconds never gets there.
        Assert.True(slowTick.Wait(TimeSpan.FromSeconds(3)));
        loop.Dispose();
        Assert.False(Volatile.Read(ref inTick));
        var afterDispose = Volatile.Read(ref ticks);
        // A count that still grows over 20 ms, twenty periods, would mean the loop outlived
        // Dispose.
        Thread.Sleep(20);
        Assert.Equal(afterDispose, Volatile.Read(ref ticks));
    }
}
