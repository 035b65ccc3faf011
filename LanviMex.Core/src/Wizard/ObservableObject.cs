using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace LanviMex.Core.Wizard;

/// <summary>Change raising only; no bus, no message classes, no extra dependency.</summary>
public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <returns>false when unchanged, so callers can skip recomputation.</returns>
    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // Uses the type's own equality, so an equal value raises nothing and returns false; a
        // reference type without its own Equals only matches the same instance.
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }
        field = value;
        Raise(name);
        return true;
    }

    /// <summary>
    /// Called from a property setter, the name defaults to that property.
    /// </summary>
    protected void Raise([CallerMemberName] string? name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
