namespace ControllerMapper.Mouse;

/// <summary>
/// Physical mouse motion read as raw counts, unaffected by pointer speed, acceleration or a pinned
/// cursor.
/// </summary>
public interface IRawMouseInput
{
    /// <summary>Returns the motion gathered since the last call and clears it; y grows downward.</summary>
    (int X, int Y) TakeDelta();

    /// <summary>Starts or stops reading; while stopped, no motion is gathered.</summary>
    void Configure(bool enabled);
}
