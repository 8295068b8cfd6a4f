/*
 * Event data holding a low-frequency and a high-frequency rumble value, fixed at construction.
 */
namespace ControllerMapper.VirtualController;

public sealed class VirtualRumbleEventArgs : EventArgs
{
    public VirtualRumbleEventArgs(float lowFrequency, float highFrequency)
    {
        LowFrequency = lowFrequency;
        HighFrequency = highFrequency;
    }

    public float LowFrequency { get; }

    public float HighFrequency { get; }
}
