namespace Telvatec.Mdm.Tool.ViewModels
{
    /// <summary>
    /// A message to show the user in a box titled by DisplayName.
    /// </summary>
    public class NotificationBoxViewModel : ViewModelBase
    {
        public NotificationBoxViewModel(string title, string message)
        {
            DisplayName = title;
            Message = message;
        }

        public string Message { get; private set; }
    }
}
