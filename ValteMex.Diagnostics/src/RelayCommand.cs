/*
 * Adapts a delegate to ICommand so view models can bind controls to plain actions; CanExecute
 * always returns true.
 */
using System;
using System.Windows.Input;

namespace ValteMex.Diagnostics
{
    public class RelayCommand : ICommand
    {
        private readonly Action<object> _action;

        public RelayCommand(Action<object> action)
        {
            _action = action;
        }

        public RelayCommand(Action action)
        {
            // The parameterless action is wrapped so that Execute calls a single delegate type and
            // ignores the command parameter.
            _action = anything => action();
        }

        #region ICommand Members

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public event EventHandler CanExecuteChanged;

        public void Execute(object parameter)
        {
            _action(parameter);
        }

        #endregion

        protected void OnCanExecuteChanged()
        {
            if (CanExecuteChanged != null)
                CanExecuteChanged(this, new EventArgs());
        }
    }
}
