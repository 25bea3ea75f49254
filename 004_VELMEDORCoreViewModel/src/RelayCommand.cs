/*
 * Wraps a delegate as a WPF ICommand whose CanExecute consults an optional predicate.
 * RaiseCanExecuteChanged notifies bound controls on the application's dispatcher thread.
 * Exceptions from the action can be routed to one static handler shared by every instance.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Windows;
using System.Windows.Input;

namespace VELMEDOR.Core.ViewModel;

public class RelayCommand : ICommand
{
    private readonly Action<object> execute;
    private readonly Predicate<object> canExecute;
    /// <summary>
    /// When set, exceptions thrown by any command's action are passed here, with IsTerminating
    /// false, instead of propagating to the caller.
    /// </summary>
    public static UnhandledExceptionEventHandler CommandException { get; set; }

    public RelayCommand(Action<object> execute)
        : this(execute, null)
    {
    }

    public RelayCommand(Action<object> execute, Predicate<object> canExecute)
    {
        this.execute = execute ?? throw new ArgumentNullException("execute");
        this.canExecute = canExecute;
    }

    [DebuggerStepThrough]
    public bool CanExecute(object parameter) => this.canExecute == null || this.canExecute(parameter);

    public void RaiseCanExecuteChanged()
    {
        if (this.CanExecuteChanged == null)
            return;

        // Handlers run directly when already on the UI thread; from any other thread the call is
        // queued with BeginInvoke and returns without waiting for it.
        if (Thread.CurrentThread == Application.Current.Dispatcher.Thread)
            this.CanExecuteChanged(this, EventArgs.Empty);
        else
        {
            Application.Current.Dispatcher.BeginInvoke(
                new Action(delegate()
                {
                    this.CanExecuteChanged(this, EventArgs.Empty);
                }));
        }
    }

    public event EventHandler CanExecuteChanged;

    public void Execute(object parameter)
    {
        this.IsExecuting = true;
        try
        {
            this.execute(parameter);
        }
        catch (Exception ex)
        {
            if (CommandException != null)
            {
                var args = new UnhandledExceptionEventArgs(ex, false);
                CommandException(this, args);
            }
            else
                throw;
        }
        finally
        {
            // Runs in finally so IsExecuting drops back to false whether the action returns, its
            // exception is handled, or it is rethrown.
            this.IsExecuting = false;
        }
    }

    public bool IsExecuting { get; private set; }
}
