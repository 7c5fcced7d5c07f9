/*
 * Raises change notifications for view models: Set stores a new value and calls Raise with the
 * caller's property name, and Raise can be called directly to signal a change without storing
 * anything.
 */
namespace XFtp.App.ViewModels;

using System.ComponentModel;
using System.Runtime.CompilerServices;

/// <summary>A slim INotifyPropertyChanged base. No MVVM-toolkit dependency, so no code generation.</summary>
public abstract class ObservableBase : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // Equal values return false and raise no event, using the type's default equality.
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;
        field = value;
        this.Raise(name);
        return true;
    }

    protected void Raise([CallerMemberName] string? name = null) =>
        this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
