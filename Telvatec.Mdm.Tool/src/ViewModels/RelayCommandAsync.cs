using System;
using System.Threading.Tasks;

namespace Telvatec.Mdm.Tool.ViewModels
{
    /// <summary>
    /// A RelayCommand whose action runs on a worker task, so a slow service call does not block
    /// the window.
    /// </summary>
    public class RelayCommandAsync : RelayCommand
    {
        public RelayCommandAsync(Action<object> execute, Predicate<object> canExecute)
            : base(execute, canExecute)
        {
        }

        public override void Execute(object parameter)
        {
            Task.Factory.StartNew(() => base.Execute(parameter));
        }
    }
}
