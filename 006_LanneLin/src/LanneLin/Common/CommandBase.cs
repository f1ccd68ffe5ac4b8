/*
 * Adapts a delegate, with or without a parameter, to WPF's ICommand so view models can expose
 * buttons as bindable commands; an optional predicate decides enabling, and CommandManager drives
 * the re-query.
 */
using System;
using System.Windows.Input;

namespace LanneLin.Common
{
    /// <summary>
    /// Command 模式 基类
    /// </summary>
    public class CommandBase : ICommand
    {
        private readonly Action<object> _commandpara;
        private readonly Action _command;
        private readonly Func<bool> _canExecute;

        /// <summary>
        /// A null delegate is rejected here, so every instance holds exactly one of the two action
        /// fields.
        /// </summary>
        public CommandBase(Action command, Func<bool> canExecute = null)
        {
            if (command == null)
            {
                throw new ArgumentNullException();
            }
            _canExecute = canExecute;
            _command = command;
        }

        public CommandBase(Action<object> commandpara, Func<bool> canExecute = null)
        {
            if (commandpara == null)
            {
                throw new ArgumentNullException();
            }
            _canExecute = canExecute;
            _commandpara = commandpara;
        }


        /// <summary>
        /// The parameter is ignored; with no predicate the command is always enabled.
        /// </summary>
        public bool CanExecute(object parameter)
        {
            return _canExecute == null || _canExecute();
        }

        /// <summary>
        /// Handlers are forwarded to CommandManager.RequerySuggested, so WPF re-asks CanExecute
        /// after input and focus changes.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add
            {
                CommandManager.RequerySuggested += value;
            }
            remove
            {
                CommandManager.RequerySuggested -= value;
            }
        }

        public void Execute(object parameter)
        {
            // A non-null parameter goes to _commandpara when it is set; a command built from a
            // parameterless Action ignores any CommandParameter.
            if (parameter != null && _commandpara != null)
            {
                _commandpara(parameter);
            }
            else if (_command != null)
            {
                _command();
            }
            else if (_commandpara != null)
            {
                // Reached when a parameterised command is invoked with a null parameter; the
                // delegate then receives null.
                _commandpara.Invoke(null);
            }
        }
    }
}
