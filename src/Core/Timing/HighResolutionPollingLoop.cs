using System.Diagnostics;
using System.Runtime.InteropServices;

namespace ControllerMapper.Core.Timing;

/// <summary>
/// Calls a tick about once per period on its own background thread, from construction until
/// Dispose. The period is a target: the tick measures real elapsed time itself. A late tick is
/// not made up with a burst of catch-up ticks.
/// </summary>
public sealed class HighResolutionPollingLoop : IDisposable
{
    private readonly Action _tick;
    private readonly long _periodTicks;
    private readonly Thread _thread;
    private readonly ManualResetEventSlim _stop = new(false);
    private bool _disposed;

    [DllImport("winmm.dll", EntryPoint = "timeBeginPeriod")]
    private static extern uint TimeBeginPeriod(uint milliseconds);

    [DllImport("winmm.dll", EntryPoint = "timeEndPeriod")]
    private static extern uint TimeEndPeriod(uint milliseconds);

    public HighResolutionPollingLoop(Action tick, TimeSpan period, string name)
    {
        _tick = tick;
        _periodTicks = Math.Max(1, (long)(period.TotalSeconds * Stopwatch.Frequency));
        _thread = new Thread(Run)
        {
            IsBackground = true,
            Name = name,
            Priority = ThreadPriority.AboveNormal
        };

        _thread.Start();
    }

    /// <summary>
    /// Stops the loop and waits for a tick that is running, so no tick runs after this returns.
    /// Called from inside a tick, it only stops the loop.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _stop.Set();
        if (Thread.CurrentThread != _thread)
        {
            _thread.Join();
            _stop.Dispose();
        }
    }

    private void Run()
    {
        // Windows sleeps in 15.6 ms steps by default; one millisecond timer resolution is asked
        // for while the loop runs.
        var raisedResolution = OperatingSystem.IsWindows() && TimeBeginPeriod(1) == 0;
        try
        {
            var due = Stopwatch.GetTimestamp();
            while (!_stop.IsSet)
            {
                _tick();

                due += _periodTicks;
                var now = Stopwatch.GetTimestamp();
                // More than a period behind: start again from now instead of ticking in a burst.
                if (now - due > _periodTicks)
                {
                    due = now;
                }

                var waitMilliseconds = (due - now) * 1000 / Stopwatch.Frequency;
                if (due > now && _stop.Wait(TimeSpan.FromMilliseconds(Math.Max(1, waitMilliseconds))))
                {
                    break;
                }
            }
        }
        finally
        {
            if (raisedResolution)
            {
                TimeEndPeriod(1);
            }
        }
    }
}
