// Stand-in for the ViGEm client library (Nefarius.ViGEm.Client) and the ViGEmBus driver: the
// virtual DualShock 4 pad.

using Nefarius.ViGEm.Client.Targets.DualShock4;

namespace Nefarius.ViGEm.Client.Targets
{
    public interface IDualShock4Controller : IVirtualGamepad
    {
        event EventHandler<DualShock4FeedbackReceivedEventArgs>? FeedbackReceived;

        bool AutoSubmitReport { set; }

        void Connect();

        void SubmitReport();

        void SetButtonState(DualShock4Button button, bool pressed);

        void SetDPadDirection(DualShock4DPadDirection direction);

        void SetAxisValue(DualShock4Axis axis, byte value);

        void SetSliderValue(DualShock4Slider slider, byte value);
    }

    internal sealed class DualShock4Controller : VirtualTarget, IDualShock4Controller
    {
        public event EventHandler<DualShock4FeedbackReceivedEventArgs>? FeedbackReceived;

        public void SetButtonState(DualShock4Button button, bool pressed) => Set(button.Name, pressed ? 1 : 0);

        public void SetDPadDirection(DualShock4DPadDirection direction) => Set("DPad", (int)direction);

        public void SetAxisValue(DualShock4Axis axis, byte value) => Set(axis.ToString(), value);

        public void SetSliderValue(DualShock4Slider slider, byte value) => Set(slider.ToString(), value);

        /// <summary>A game sets the motors, as the driver reports it.</summary>
        internal void RaiseFeedback(byte largeMotor, byte smallMotor)
            => FeedbackReceived?.Invoke(this, new DualShock4FeedbackReceivedEventArgs(largeMotor, smallMotor));
    }
}

namespace Nefarius.ViGEm.Client.Targets.DualShock4
{
    /// <summary>A DualShock 4 button, named as in the report.</summary>
    public class DualShock4Button
    {
        public static readonly DualShock4Button Cross = new(nameof(Cross));
        public static readonly DualShock4Button Circle = new(nameof(Circle));
        public static readonly DualShock4Button Square = new(nameof(Square));
        public static readonly DualShock4Button Triangle = new(nameof(Triangle));
        public static readonly DualShock4Button ShoulderLeft = new(nameof(ShoulderLeft));
        public static readonly DualShock4Button ShoulderRight = new(nameof(ShoulderRight));
        public static readonly DualShock4Button ThumbLeft = new(nameof(ThumbLeft));
        public static readonly DualShock4Button ThumbRight = new(nameof(ThumbRight));
        public static readonly DualShock4Button Options = new(nameof(Options));
        public static readonly DualShock4Button Share = new(nameof(Share));
        public static readonly DualShock4Button TriggerLeft = new(nameof(TriggerLeft));
        public static readonly DualShock4Button TriggerRight = new(nameof(TriggerRight));

        protected DualShock4Button(string name) => Name = name;

        internal string Name { get; }
    }

    /// <summary>The buttons kept apart in the report.</summary>
    public sealed class DualShock4SpecialButton : DualShock4Button
    {
        public static readonly DualShock4SpecialButton Ps = new(nameof(Ps));

        private DualShock4SpecialButton(string name)
            : base(name)
        {
        }
    }

    public enum DualShock4DPadDirection
    {
        None,
        North,
        Northeast,
        East,
        Southeast,
        South,
        Southwest,
        West,
        Northwest,
    }

    public enum DualShock4Axis
    {
        LeftThumbX,
        LeftThumbY,
        RightThumbX,
        RightThumbY,
    }

    public enum DualShock4Slider
    {
        LeftTrigger,
        RightTrigger,
    }

    /// <summary>The motor strengths (0-255) a game sent to the pad.</summary>
    public sealed class DualShock4FeedbackReceivedEventArgs(byte largeMotor, byte smallMotor) : EventArgs
    {
        public byte LargeMotor { get; } = largeMotor;

        public byte SmallMotor { get; } = smallMotor;
    }
}
