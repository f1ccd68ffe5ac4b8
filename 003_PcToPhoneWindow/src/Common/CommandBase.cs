/*
 * Adapts delegates to WPF's ICommand, so a view model can bind either a parameterless action or an
 * object-taking action to a control. An optional predicate decides CanExecute.
 */
using System;
using System.Windows.Input;

namespace PcToPhoneWindow.Common
{
    public class CommandBase : ICommand
    {
        private readonly Action<object> _commandpara;
        private readonly Action _command;
        private readonly Func<bool> _canExecute;

        /// <summary>
        /// Each instance holds exactly one of _command and _commandpara. A null action throws
        /// ArgumentNullException.
        /// </summary>
        public CommandBase(Action command, Func<bool> canExecute = null)
        {
            if (null == command)
            {
                throw new ArgumentNullException();
            }
            this._canExecute = canExecute;
            this._command = command;
        }
        public CommandBase(Action<object> commandpara, Func<bool> canExecute = null)
        {
            if (null == commandpara)
            {
                throw new ArgumentNullException();
            }
            this._canExecute = canExecute;
            this._commandpara = commandpara;
        }
        public bool CanExecute(object parameter)
        {
            // The parameter is ignored. With no predicate, the command is always enabled.
            return _canExecute == null || _canExecute();
        }
        public event EventHandler CanExecuteChanged
        {
            // Subscribing through CommandManager.RequerySuggested lets WPF re-run CanExecute on
            // its own requery triggers, so nothing here raises the event.
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public void Execute(object parameter)
        {
            // A non-null parameter goes to the object action when there is one. Otherwise the
            // parameterless action runs. An object-only command receives null.
            if (null != parameter && null != _commandpara)
            {
                _commandpara(parameter);
            }
            else if (null != _command)
            {
                _command();
            }
            else if (null != _commandpara)
            {
                _commandpara(null);
            }

        }
    }
}
