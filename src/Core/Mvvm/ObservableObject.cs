using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

using ControllerMapper.Localization;

namespace ControllerMapper.Core.Mvvm;

/// <summary>
/// Base of every view model: raises PropertyChanged and refreshes its texts after a language change.
/// </summary>
public abstract class ObservableObject : INotifyPropertyChanged
{
    private static readonly List<WeakReference<ObservableObject>> LiveInstances = [];

    protected ObservableObject()
    {
        lock (LiveInstances)
        {
            LiveInstances.RemoveAll(reference => !reference.TryGetTarget(out _));
            LiveInstances.Add(new WeakReference<ObservableObject>(this));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    /// <summary>Raises PropertyChanged; an empty name means every property.</summary>
    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    /// <summary>Rebuilds cached texts after a language change; the base raises every property.</summary>
    protected internal virtual void RefreshAfterLanguageChange() => OnPropertyChanged(string.Empty);

    /// <summary>Runs RefreshAfterLanguageChange on every live view model.</summary>
    internal static void RefreshAllAfterLanguageChange()
    {
        List<ObservableObject> live = [];
        lock (LiveInstances)
        {
            foreach (WeakReference<ObservableObject> reference in LiveInstances)
            {
                if (reference.TryGetTarget(out ObservableObject? instance))
                    live.Add(instance);
            }
        }

        foreach (ObservableObject instance in live)
            instance.RefreshAfterLanguageChange();
    }
}
