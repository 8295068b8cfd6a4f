using System.Windows.Input;
using ControllerMapper.Input;
using ControllerMapper.Mapping;

namespace ControllerMapper.Tests.Mapping;

public sealed class ButtonGestureInterpreterTests
{
    private static readonly MappingOutput Key1 = new(MappingOutputKind.Keyboard, Key.D1);

    /// <summary>
    /// Polls are (pressed, time in ms); the events from every poll come back flattened in order.
    /// </summary>
    private static ButtonGestureEventKind[] Feed(ButtonGestureInterpreter interpreter, params (bool Pressed, double At)[] polls)
        => polls.SelectMany(poll => interpreter.Update(poll.Pressed, poll.At)).ToArray();

    [Fact]
    public void WithoutADoubleTapOutputATapIsReportedAtRelease()
    {
        var interpreter = new ButtonGestureInterpreter(new ButtonGestureMapping(
            Guid.NewGuid(), ControllerButtons.A, Key1, Key1, MappingOutput.Disabled));

        // With the double-tap output disabled there is no window to wait out, so the tap is
        // reported at release.
        Assert.Equal([ButtonGestureEventKind.Tap], Feed(interpreter, (true, 0), (false, 10)));
    }

    [Fact]
    public void ThresholdsAreClampedAndALongSecondPressIsATapThenAHold()
    {
        // A 10 ms hold threshold counts as 150 ms, a 5 s window as 800 ms.
        var interpreter = new ButtonGestureInterpreter(new ButtonGestureMapping(
            Guid.NewGuid(), ControllerButtons.A, Key1, Key1, Key1, 10, 5000));

        // The first press lasts 110 ms, under the 150 ms threshold, and the second begins 790 ms
        // after release, inside the 800 ms window.
        Assert.Empty(Feed(interpreter, (true, 0), (true, 100), (false, 110), (true, 900)));
        // At 1050 the second press has lasted 150 ms, so the pending tap is reported and a hold
        // starts.
        Assert.Equal([ButtonGestureEventKind.Tap, ButtonGestureEventKind.HoldStarted], Feed(interpreter, (true, 1050)));
        Assert.Equal([ButtonGestureEventKind.HoldReleased], Feed(interpreter, (true, 1500), (false, 1600)));
        // Released at 1710, the window stays open at 2400 (690 ms) and has passed at 2520 (810
        // ms).
        Assert.Equal([ButtonGestureEventKind.Tap], Feed(interpreter, (true, 1700), (false, 1710), (false, 2400), (false, 2520)));

        interpreter.Update(true, 3000);
        // Reset drops the press under way, so its release and timeouts yield nothing.
        interpreter.Reset();
        Assert.Empty(Feed(interpreter, (false, 3100), (false, 6000)));
    }
}
