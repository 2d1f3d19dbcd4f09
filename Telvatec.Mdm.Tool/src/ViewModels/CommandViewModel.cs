/*
 * Pairs a display name with a command for binding; a null command is rejected with
 * ArgumentNullException, and the command cannot change after construction.
 */
using System;
using System.Windows.Input;

namespace Telvatec.Mdm.Tool.ViewModels
{
    public class CommandViewModel : ViewModelBase
    {
        public CommandViewModel(string displayName, ICommand command)
        {
            if (command == null)
            {
                throw new ArgumentNullException("command");
            }

            base.DisplayName = displayName;
            this.Command = command;
        }

        public ICommand Command { get; private set; }
    }
}
