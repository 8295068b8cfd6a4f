/*
 * Bounded undo stack of application snapshots. Push adds to the top and discards the oldest entry
 * once capacity is exceeded, Pop removes and returns the newest, and Latest peeks without
 * removing.
 */
namespace ControllerMapper.UI.ViewModels;

public sealed class ProfileStarterUndoHistory
{
    private readonly int _capacity;
    private readonly List<ProfileStarterApplicationSnapshot> _snapshots = new();

    public ProfileStarterUndoHistory(int capacity = 10)
    {
        if (capacity < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(capacity));
        }

        _capacity = capacity;
    }

    public int Count => _snapshots.Count;

    public ProfileStarterApplicationSnapshot? Latest => _snapshots.Count == 0 ? null : _snapshots[^1];

    public void Push(ProfileStarterApplicationSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        _snapshots.Add(snapshot);
        // With the default capacity of 10, the 11th push removes the entry at index 0, keeping
        // Count at 10.
        if (_snapshots.Count > _capacity)
        {
            _snapshots.RemoveAt(0);
        }
    }

    public ProfileStarterApplicationSnapshot? Pop()
    {
        if (_snapshots.Count == 0)
        {
            // An empty history yields null rather than throwing, so callers must check for it.
            return null;
        }

        var snapshot = _snapshots[^1];
        _snapshots.RemoveAt(_snapshots.Count - 1);
        return snapshot;
    }

    public void Clear() => _snapshots.Clear();
}
