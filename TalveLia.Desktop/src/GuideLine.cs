using System.ComponentModel;
using System.Text.Json.Serialization;

namespace TalveLia.Desktop;

/// <summary>
/// A guide line at <see cref="X"/> that belongs to the split named by <see cref="Ancestor"/>
/// and can be marked active.
/// </summary>
public sealed class GuideLine(double x, string ancestor) : INotifyPropertyChanged
{
    private bool active;

    /// <summary>
    /// Fixed at construction, so only Active needs change notification.
    /// </summary>
    public double X { get; } = x;
    public string Ancestor { get; } = ancestor;

    public bool Active
    {
        get => active;
        set
        {
            // Setting the same value again raises no PropertyChanged, so bindings only hear of
            // real changes.
            if (active == value) return;
            active = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Active)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
