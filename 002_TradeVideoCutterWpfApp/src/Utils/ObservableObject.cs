/*
 * Base for bindable view models: SetProperty stores a value and raises PropertyChanged only when
 * it differs, and RaisePropertyChanged raises it unconditionally.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace TradeVideoCutter.WpfApp.Utils;

public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // object.Equals treats equal strings or numbers as unchanged, so the method returns false
        // with no notification.
        if (Equals(field, value))
            return false;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        return true;
    }

    protected void RaisePropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
