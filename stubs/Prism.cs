// Replaces Prism's DelegateCommand (Prism is not served).
using System;
using System.Windows.Input;

namespace Prism.Commands
{
    public class DelegateCommand : ICommand
    {
        private readonly Action execute;

        public DelegateCommand(Action execute) => this.execute = execute;

        /// <summary>
        /// Handlers are dropped, unlike Prism, which raises them.
        /// </summary>
        public event EventHandler CanExecuteChanged { add { } remove { } }

        public bool CanExecute(object parameter) => true;

        public void Execute(object parameter) => execute();
    }
}
