/*
 * Wraps a pair of delegates as a WPF command. Execute runs the execute delegate, and CanExecute
 * asks the can-execute delegate, treating a missing one as always enabled. Nothing here raises
 * CanExecuteChanged on its own, so callers must call EmitCanExecuteChangedEvent whenever the
 * enabled state may have changed.
 */
using System;
using System.Windows.Input;

namespace CommonWPF {
    public class CommandHelper : ICommand {
        private readonly CanExecuteDelegate _canExecute;
        private readonly ExecuteDelegate _execute;

        public delegate bool CanExecuteDelegate(object parameter);
        public delegate void ExecuteDelegate(object parameter);

        public CommandHelper(CanExecuteDelegate canExecute, ExecuteDelegate execute) {
            this._canExecute = canExecute;
            this._execute = execute;
        }

        public CommandHelper(ExecuteDelegate execute) {
            this._canExecute = null;
            this._execute = execute;
        }

        #region ICommand Members

        public bool CanExecute(object parameter) {
            if (_canExecute == null) {
                return true;
            }
            return _canExecute(parameter);
        }

        public event EventHandler CanExecuteChanged;

        public void EmitCanExecuteChangedEvent() {
            if (CanExecuteChanged != null) {
                CanExecuteChanged(this, new EventArgs());
            }
        }

        /// <summary>
        /// A null execute delegate makes the command do nothing rather than throw.
        /// </summary>
        public void Execute(object parameter) {
            if (_execute != null) {
                _execute(parameter);
            }
        }

        #endregion
    }
}
