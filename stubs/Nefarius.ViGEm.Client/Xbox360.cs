// Stand-in for the ViGEm client library (Nefarius.ViGEm.Client) and the ViGEmBus driver: the
// virtual Xbox 360 pad.

using Nefarius.ViGEm.Client.Targets.Xbox360;
using Nefarius.ViGEm.Client.Targets.Xbox360.Exceptions;

namespace Nefarius.ViGEm.Client.Targets
{
    public interface IXbox360Controller : IVirtualGamepad
    {
        event EventHandler<Xbox360FeedbackReceivedEventArgs>? FeedbackReceived;

        bool AutoSubmitReport { set; }

        /// <summary>Throws Xbox360UserIndexNotReportedException until the pad is plugged in.</summary>
        int UserIndex { get; }

        void Connect();

        void SubmitReport();

        void SetButtonState(Xbox360Button button, bool pressed);

        void SetAxisValue(Xbox360Axis axis, short value);

        void SetSliderValue(Xbox360Slider slider, byte value);
    }

    internal sealed class Xbox360Controller : VirtualTarget, IXbox360Controller
    {
        public event EventHandler<Xbox360FeedbackReceivedEventArgs>? FeedbackReceived;

        public int UserIndex => Slot ?? throw new Xbox360UserIndexNotReportedException();

        public void SetButtonState(Xbox360Button button, bool pressed) => Set(button.ToString(), pressed ? 1 : 0);

        public void SetAxisValue(Xbox360Axis axis, short value) => Set(axis.ToString(), value);

        public void SetSliderValue(Xbox360Slider slider, byte value) => Set(slider.ToString(), value);

        /// <summary>A game sets the motors, as the driver reports it.</summary>
        internal void RaiseFeedback(byte largeMotor, byte smallMotor)
            => FeedbackReceived?.Invoke(this, new Xbox360FeedbackReceivedEventArgs(largeMotor, smallMotor));
    }
}

namespace Nefarius.ViGEm.Client.Targets.Xbox360
{
    public enum Xbox360Button
    {
        A,
        B,
        X,
        Y,
        LeftShoulder,
        RightShoulder,
        LeftThumb,
        RightThumb,
        Up,
        Down,
        Left,
        Right,
        Start,
        Back,
        Guide,
    }

    public enum Xbox360Axis
    {
        LeftThumbX,
        LeftThumbY,
        RightThumbX,
        RightThumbY,
    }

    public enum Xbox360Slider
    {
        LeftTrigger,
        RightTrigger,
    }

    /// <summary>The motor strengths (0-255) a game sent to the pad.</summary>
    public sealed class Xbox360FeedbackReceivedEventArgs(byte largeMotor, byte smallMotor) : EventArgs
    {
        public byte LargeMotor { get; } = largeMotor;

        public byte SmallMotor { get; } = smallMotor;
    }
}

namespace Nefarius.ViGEm.Client.Targets.Xbox360.Exceptions
{
    /// <summary>The driver has not reported the pad's XInput slot yet.</summary>
    public sealed class Xbox360UserIndexNotReportedException() : Exception("The XInput slot has not been reported yet.");
}
