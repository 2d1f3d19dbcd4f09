/*
 * Base node for the input tree. It holds children, expansion, visibility and selection state, plus
 * a row Index that relations use for positioning. Indexes are assigned by a depth-first walk over
 * visible nodes that descends only into expanded ones, using the static Count as the running row
 * number. Changing IsExpanded or IsVisible on a node whose parent is exactly InputTreeViewModel
 * asks that parent to renumber. Selecting a node bubbles up through parent items to set the
 * InputTreeViewModel's selection.
 */
using System;
using System.Collections.ObjectModel;
using Telvatec.Mdm.Tool.EventArguments;
using Telvatec.Mdm.Tool.View;

namespace Telvatec.Mdm.Tool.ViewModels
{
    public abstract class TreeViewModelItem : ViewModelBase
    {
        public ObservableCollection<RelationViewModel> Relations { get; set; }
        public event EventHandler<EventArgs> OffsetChanged;

        private readonly ObservableCollection<TreeViewModelItem> _children;
        private bool _isVisible = true;
        protected object _parent;
        public static int Count;
        private bool _isExpanded;
        private bool _isSelected;
        public static TreeViewModelItem selectedItem;
        private double _treeOffset;

        /// <summary>
        /// Index stays at -1 until the first UpdateIndex walk numbers the node. The parent must be
        /// non-null, because the expansion, visibility and selection paths call GetType on it.
        /// </summary>
        public TreeViewModelItem(object parent)
        {
            _parent = parent;
            _children = new ObservableCollection<TreeViewModelItem>();
            Name = "test";
            Index = -1;
        }

        public ObservableCollection<TreeViewModelItem> Children
        {
            get { return _children; }
        }

        public string Name { get; set; }
        
        public bool IsExpanded
        {
            get{return _isExpanded;}
            set
            {
                if (value == _isExpanded) return;

                _isExpanded = value;

                OnPropertyChanged("IsExpanded");

                // Uses an exact type comparison, so subclasses of InputTreeViewModel, and nested
                // items whose parent is another item, do not trigger renumbering here.
                if (typeof(InputTreeViewModel) == _parent.GetType())
                {
                        ((InputTreeViewModel)_parent).UpdateIndex(InputTreeViewModel._selectedIndex);
                }
            }
        }

        public virtual void UpdateRelations()
        {
            
        }

        public bool IsVisible
        {
            get { return _isVisible; }
            set
            {
                if (value == _isVisible) return;
               
                _isVisible = value;
                OnPropertyChanged("IsVisible");

                if (typeof(InputTreeViewModel) == _parent.GetType())
                {
                    ((InputTreeViewModel) _parent).UpdateIndex(InputTreeViewModel._selectedIndex);
                }
            }
        }

        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                // Only a change to true reports the selection upward; clearing it reports nothing.
                if (value != _isSelected)
                {
                    _isSelected = value;
                    OnPropertyChanged("IsSelected");
                    if (_isSelected)
                    {
                        SetSelectedItem(this, Index);
                    }
                }
            }
        }


        /// <summary>
        /// Walks up through parent items until it reaches one whose parent is an
        /// InputTreeViewModel, which then receives this node and its index. Any other parent type
        /// ends the walk without effect.
        /// </summary>
        public void SetSelectedItem(TreeViewModelItem selectedItem, int index)
        {
            if (_parent is TreeViewModelItem)
            {
                ((TreeViewModelItem) _parent).SetSelectedItem(selectedItem, index);
            }
            else if ( _parent.GetType() == typeof(InputTreeViewModel))
            {
                ((InputTreeViewModel) _parent).SelectedInput = selectedItem;
                ((InputTreeViewModel) _parent).SelectedIndex = index;
            }
        }

        /// <summary>
        /// Count is not reset here; numbering continues from whatever value the caller leaves.
        /// Starting from 0, an expanded root with two visible children gets 0, 1 and 2. If the root
        /// is collapsed, its children are skipped and keep their old Index, and the next sibling
        /// gets 1. A hidden node keeps its Index and uses no number, and neither do its children.
        /// </summary>
        public void UpdateIndex(int selectIndex)
        {
            if (IsVisible)
            {
                // Relations are rebuilt, and the node possibly reselected, only when its number
                // actually changes.
                if (Index != Count)
                {
                    Index = Count;
                    UpdateRelations();
                    if (Index == selectIndex)
                    {
                        IsSelected = true;
                    }
                }

                Count++;
                if (IsExpanded)
                {
                    foreach (var child in _children)
                    {
                        child.UpdateIndex(selectIndex);
                    }
                }
            }
        }

        public int Index { get; set; }

        public double TreeOffset
        {
            get { return _treeOffset; }
            set 
            { 
                // Raises a notification on every set, even for the same value; RelationViewModel
                // listens for this property name to shift its source endpoint.
                _treeOffset = value;
                OnPropertyChanged("TreeOffset");
            }
        }
    }
}
