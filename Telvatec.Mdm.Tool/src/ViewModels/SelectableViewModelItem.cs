/*
 * Pairs any value with a selection flag for binding. IsSelected notifies only when its value
 * actually changes, while setting Data always notifies, even when the same value is assigned.
 */
namespace Telvatec.Mdm.Tool.ViewModels
{
    public class SelectableViewModelItem<T> : ViewModelBase
    {
        private T _data;
        private bool _isSelected;

        public SelectableViewModelItem(T data)
        {
            this._data = data;
        }

        public T Data
        {
            get { return _data; }
            set
            {
                _data = value;
                OnPropertyChanged("Data");
            }
        }

        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                if (value == _isSelected)
                {
                    return;
                }
                _isSelected = value;
                OnPropertyChanged("IsSelected");

            }
        }
    }
}
