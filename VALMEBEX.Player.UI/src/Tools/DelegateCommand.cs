/*
 * Commands that run a delegate. Only System's ICommand is implemented, so they load where WPF
 * does not; CanExecuteChanged is raised by RaiseCanExecuteChanged.
 */
using System;
using System.ComponentModel;
using System.Windows.Input;

namespace VALMEBEX.Player.UI.Tools
{
    /// <summary>
    /// A command that takes no parameter.
    /// </summary>
    public class DelegateCommand : DelegateCommand<object>
    {
        public DelegateCommand(Action execute, Func<bool> canExecute = null)
            : base(execute == null ? null : new Action<object>(parameter => execute()),
                   canExecute == null ? null : new Func<object, bool>(parameter => canExecute()))
        {
        }
    }

    /// <summary>
    /// A command whose parameter is converted to T, such as a slider's value to double; null stays
    /// T's default.
    /// </summary>
    public class DelegateCommand<T> : ICommand
    {
        private readonly Action<T> _execute;
        private readonly Func<T, bool> _canExecute;

        public DelegateCommand(Action<T> execute, Func<T, bool> canExecute = null)
        {
            if (execute == null)
            {
                throw new ArgumentNullException("execute");
            }

            _execute = execute;
            _canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            return _canExecute == null || _canExecute(Convert(parameter));
        }

        public void Execute(object parameter)
        {
            _execute(Convert(parameter));
        }

        public void RaiseCanExecuteChanged()
        {
            var handler = CanExecuteChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        private static T Convert(object parameter)
        {
            if (parameter == null || parameter is T)
            {
                return parameter == null ? default(T) : (T)parameter;
            }

            return (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFrom(null, System.Globalization.CultureInfo.InvariantCulture, parameter);
        }
    }
}
