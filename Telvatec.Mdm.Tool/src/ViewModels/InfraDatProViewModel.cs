using System.Windows.Input;
using Telvatec.Mdm.Tool.DataModel;

namespace Telvatec.Mdm.Tool.ViewModels
{
    /// <summary>
    /// The infra-DAT Pro receiver: searches and configures new sensors (the receiver pairs on its
    /// own channel until the search is cancelled) and edits the receiver channel in a local copy,
    /// written on SaveChanges.
    /// </summary>
    public class InfraDatProViewModel : InputViewModel
    {
        private InfraDatProModel _plugin;
        private string _channel;

        public InfraDatProViewModel(InputTreeViewModel parent, InfraDatProModel plugin)
            : base(parent, plugin)
        {
            _plugin = plugin;
            _channel = plugin.Channel;
            _plugin.ChannelUpdated += (s, e) => Channel = _plugin.Channel;
            base.SaveChanges += SaveChannel;
            base.DiscardChanges += (s, e) => Channel = _plugin.Channel;
        }

        public string Channel
        {
            get { return _channel; }
            set
            {
                if (value == _channel) return;
                _channel = value;
                OnPropertyChanged("Channel");
            }
        }

        public ICommand SearchAndConfigureCommand => new RelayCommand(param => _plugin.SearchAndConfigureNewDevice());

        public ICommand CancelSearchAndConfigureCommand => new RelayCommand(param => _plugin.CancelSearchAndConfigure());

        /// <summary>
        /// The model writes the channel even when it is unchanged, and the receiver then drops its
        /// stored sensors, so only a changed channel is written.
        /// </summary>
        private void SaveChannel(object sender, System.EventArgs e)
        {
            if (Channel != _plugin.Channel)
            {
                _plugin.Channel = Channel;
            }
        }
    }
}
