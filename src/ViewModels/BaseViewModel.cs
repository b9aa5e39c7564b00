/*
 * Base for view models that need change notification: SetProperty stores a value and raises
 * PropertyChanged only when the value differs from the current one.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace DDO_Launcher.ViewModels;

public abstract class BaseViewModel : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    /// <summary>
    /// Uses the default equality comparer. For an equal value it returns false and raises nothing,
    /// so assigning the same value twice notifies only once.
    /// </summary>
    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }
}
