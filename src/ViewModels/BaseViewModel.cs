using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace GalraRix.Maui.ViewModels;

/// <summary>
/// Base of the view models: notifies the bindings of a changed property.
/// </summary>
public abstract class BaseViewModel : INotifyPropertyChanged
{
    protected BaseViewModel(ILogger logger)
    {
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;

        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        return true;
    }
}
