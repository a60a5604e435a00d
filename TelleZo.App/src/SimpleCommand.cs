using System.Windows.Input;

namespace TelleZo.App;

/// <summary>An always-enabled command that runs the given action (menu items built in code).</summary>
public sealed class SimpleCommand(Action execute) : ICommand
{
    public event EventHandler? CanExecuteChanged { add { } remove { } }
    public bool CanExecute(object? parameter) => true;
    public void Execute(object? parameter) => execute();
}
