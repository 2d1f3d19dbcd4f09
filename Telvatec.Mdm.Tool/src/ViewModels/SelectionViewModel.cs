/*
 * Wraps a model, fixed at construction, with a selection flag; RequestDeviceViewModel uses it for
 * its device list. Setting IsSelected raises a notification only when the new value differs.
 */
namespace Telvatec.Mdm.Tool.ViewModels
{
    public class SelectionViewModel<T> : ViewModelBase
    {
        private readonly T model;
        private bool isSelected;

        public SelectionViewModel(T model)
        {
            this.model = model;
        }

        public T Model
        {
            get
            {
                return this.model;
            }
        }

        public bool IsSelected
        {
            get
            {
                return this.isSelected;
            }

            set
            {
                if (this.isSelected == value)
                {
                    return;
                }

                this.isSelected = value;
                this.OnPropertyChanged("IsSelected");
            }
        }
    }
}
