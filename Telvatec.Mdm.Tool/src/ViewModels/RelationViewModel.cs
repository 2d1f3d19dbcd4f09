/*
 * Models one connection line between an input tree item and an output item, working out its
 * vertical endpoints from the two items' row indexes. The source end follows the input tree's
 * scroll offset. The line is visible only while its input item is selected and no WCF measurement
 * client is connected. Both are raised again from the input item's PropertyChanged and from the
 * database's client updates.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using Telvatec.Mdm.Tool.DataModel;

namespace Telvatec.Mdm.Tool.ViewModels
{
    public class RelationViewModel : ViewModelBase
    {
        private double _sourceY;
        private double _destY;
        private double _itemSourceHeight;
        private double _itemDestHeight;
        private OutputViewModel _outputItem;
        private TreeViewModelItem _inputItem;
        private bool _isTwoWay;
        
        private double _sourceOffset;

        /// <summary>
        /// Each endpoint sits at the middle of its row minus 4.5; source rows are 33.1 high and
        /// output rows 53.8. For example, output Index 2 gives 53.8*2+26.9-4.5 = 130.0, and input
        /// Index 3 gives 33.1*3+16.55-4.5 = 111.35. Indexes are read only once, here, so later
        /// index changes move the line only if SourceY or DestY is set.
        /// </summary>
        public RelationViewModel(TreeViewModelItem input, OutputViewModel output, bool isTwoWay)
        {
            _itemSourceHeight = 33.1;
            _itemDestHeight = 53.8;
            _inputItem = input;
            _outputItem = output;
            _destY = _itemDestHeight*_outputItem.Index+_itemDestHeight/2 -4.5;
            _sourceY = _itemSourceHeight * _inputItem.Index + _itemSourceHeight / 2 - 4.5;
            _isTwoWay = isTwoWay;
            _sourceOffset = _inputItem.TreeOffset;
            Database.Instance.MeasurementClientUpdate += Instance_MeasurementClientUpdate;
            _inputItem.PropertyChanged += _inputItem_PropertyChanged;
        }

        void _inputItem_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "TreeOffset")
            {
                _sourceOffset = _inputItem.TreeOffset;
                OnPropertyChanged("SourceY");
            }
            else if (e.PropertyName == "IsSelected")
            {
                OnPropertyChanged("Visible");
            }
        }

        private void Instance_MeasurementClientUpdate(object sender, EventArgs e)
        {
            OnPropertyChanged("Visible");
        }


        public TreeViewModelItem InputDevice
        {
            get { return _inputItem; }
        }

        public OutputViewModel OutputDevice
        {
            get { return _outputItem; }
        }

        public bool Visible
        {
            get
            {
                if (Database.Instance.WcfMeasurementClientConnected)
                {
                    return false;
                }
                return _inputItem.IsSelected;
            }
        }

        public bool IsTwoWay
        {
            get { return _isTwoWay; }
        }

        public double SourceY
        {
            // Returns the stored position minus the current tree offset, so a source at 111.35
            // with an offset of 20 reads 91.35. The setter stores and compares the unshifted
            // value.
            get { return _sourceY - _sourceOffset; }
            set 
            { 
                if(_sourceY == value)return;
                _sourceY = value;
                OnPropertyChanged("SourceY");
            }
        }

        public double DestY
        {
            get { return _destY; }
            set
            {
                if (_destY == value) return;
                _destY = value;
                OnPropertyChanged("DestY");
            }
        }
        
    }
}
