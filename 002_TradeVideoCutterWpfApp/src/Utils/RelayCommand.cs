using System.Windows.Input;

namespace TradeVideoCutter.WpfApp.Utils;

/// <summary>
/// An ICommand over an action; it can always execute, so CanExecuteChanged never fires.
/// </summary>
public sealed class RelayCommand : ICommand
{
    private readonly Action _execute;

    public RelayCommand(Action execute)
    {
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
    }

    public event EventHandler? CanExecuteChanged
    {
        add { }
        remove { }
    }

    public bool CanExecute(object? parameter) => true;

    public void Execute(object? parameter) => _execute();
}
