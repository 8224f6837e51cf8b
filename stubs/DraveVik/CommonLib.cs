// Stand-in for the maker's CommonLib (not to be had): the command and UI-thread context that
// MainViewModel uses, with only the members it calls.
using System;
using System.Threading;
using System.Windows.Input;

namespace CommonLib
{
    /// <summary>
    /// An ICommand that runs the given action and can always execute.
    /// </summary>
    public class RelayCommand : ICommand
    {
        private readonly Action<object> _execute;

        public RelayCommand(Action<object> execute)
        {
            _execute = execute;
        }

        public event EventHandler CanExecuteChanged
        {
            add { }
            remove { }
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            _execute(parameter);
        }
    }

    public interface IAsyncContext
    {
        void AsyncPost(SendOrPostCallback callback, object state);
    }

    /// <summary>
    /// Posts callbacks to the SynchronizationContext of the thread that created it (the UI thread).
    /// </summary>
    public class AsyncContext : IAsyncContext
    {
        private readonly SynchronizationContext _context;

        public AsyncContext()
        {
            _context = SynchronizationContext.Current ?? new SynchronizationContext();
        }

        public void AsyncPost(SendOrPostCallback callback, object state)
        {
            _context.Post(callback, state);
        }
    }
}
