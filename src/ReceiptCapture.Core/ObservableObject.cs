/*
 * The change-notification base that bindable Core types (Meeting, RedactionRegion, Receipt) and the
 * program's view models share. It holds no state of its own, so a subclass saved as JSON carries
 * only its own properties.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ReceiptCapture.Core;

/// <summary>Raises <see cref="PropertyChanged"/> for the properties a subclass sets through <see cref="SetProperty{T}"/>.</summary>
public abstract class ObservableObject : INotifyPropertyChanged
{
    /// <summary>Raised after a property has taken a new value.</summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Assigns and announces the value only when it differs from the current one, so a binding
    /// that writes back the same value doesn't start a chain of updates. Returns whether it changed.
    /// </summary>
    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(name);
        return true;
    }

    /// <summary>Announces a change, for computed properties that depend on others.</summary>
    protected void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
