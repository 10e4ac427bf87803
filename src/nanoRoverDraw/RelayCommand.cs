/*
 * Wraps a parameterless Action as an ICommand that can always execute and ignores the command
 * parameter.
 */
using System;
using System.Windows.Input;

namespace Drawing
{
    public class RelayCommand : ICommand
    {
        private Action execute;

        public RelayCommand(Action execute)
        {
            this.execute = execute;
        }

        /// <summary>
        /// Handlers are discarded, so bound controls never re-query CanExecute.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add
            {
            }
            remove
            {
            }
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            this.execute();
        }
    }
}
