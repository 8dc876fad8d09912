// Stand-in for Prism's delegate commands (Prism.Commands): ICommand implementations over an
// execute delegate and an optional can-execute delegate.
using System;
using System.Threading;
using System.Windows.Input;

namespace Prism.Commands
{
    /// <summary>
    /// CanExecuteChanged is raised on the thread the command was created on (the UI thread for
    /// view models): called from another thread, RaiseCanExecuteChanged posts it to that thread's
    /// synchronization context, if it has one.
    /// </summary>
    public abstract class DelegateCommandBase : ICommand
    {
        private readonly SynchronizationContext _context = SynchronizationContext.Current;
        private readonly int _threadId = Thread.CurrentThread.ManagedThreadId;

        public event EventHandler CanExecuteChanged;

        public void RaiseCanExecuteChanged()
        {
            if (_context != null && Thread.CurrentThread.ManagedThreadId != _threadId)
            {
                _context.Post(_ => OnCanExecuteChanged(), null);
            }
            else
            {
                OnCanExecuteChanged();
            }
        }

        protected virtual void OnCanExecuteChanged()
        {
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }

        bool ICommand.CanExecute(object parameter)
        {
            return CanExecuteParameter(parameter);
        }

        void ICommand.Execute(object parameter)
        {
            ExecuteParameter(parameter);
        }

        protected abstract bool CanExecuteParameter(object parameter);

        protected abstract void ExecuteParameter(object parameter);
    }

    public class DelegateCommand : DelegateCommandBase
    {
        private readonly Action _execute;
        private readonly Func<bool> _canExecute;

        public DelegateCommand(Action executeMethod)
            : this(executeMethod, () => true)
        {
        }

        public DelegateCommand(Action executeMethod, Func<bool> canExecuteMethod)
        {
            _execute = executeMethod ?? throw new ArgumentNullException(nameof(executeMethod));
            _canExecute = canExecuteMethod ?? throw new ArgumentNullException(nameof(canExecuteMethod));
        }

        public void Execute()
        {
            _execute();
        }

        public bool CanExecute()
        {
            return _canExecute();
        }

        protected override bool CanExecuteParameter(object parameter)
        {
            return CanExecute();
        }

        protected override void ExecuteParameter(object parameter)
        {
            Execute();
        }
    }

    /// <summary>A command whose parameter (the XAML CommandParameter) is passed as T.</summary>
    public class DelegateCommand<T> : DelegateCommandBase
    {
        private readonly Action<T> _execute;
        private readonly Func<T, bool> _canExecute;

        public DelegateCommand(Action<T> executeMethod)
            : this(executeMethod, _ => true)
        {
        }

        /// <summary>
        /// Unlike Prism's DelegateCommand&lt;T&gt;, which throws InvalidCastException when T is a
        /// value type that is not Nullable, this stub has no such check and accepts any T. A null
        /// CommandParameter then reaches the delegates as default(T), for example 0 when T is int.
        /// </summary>
        public DelegateCommand(Action<T> executeMethod, Func<T, bool> canExecuteMethod)
        {
            _execute = executeMethod ?? throw new ArgumentNullException(nameof(executeMethod));
            _canExecute = canExecuteMethod ?? throw new ArgumentNullException(nameof(canExecuteMethod));
        }

        public void Execute(T parameter)
        {
            _execute(parameter);
        }

        public bool CanExecute(T parameter)
        {
            return _canExecute(parameter);
        }

        protected override bool CanExecuteParameter(object parameter)
        {
            return CanExecute(parameter == null ? default(T) : (T)parameter);
        }

        protected override void ExecuteParameter(object parameter)
        {
            Execute(parameter == null ? default(T) : (T)parameter);
        }
    }
}
