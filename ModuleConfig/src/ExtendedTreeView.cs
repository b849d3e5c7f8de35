/*
 * Gives TreeView a bindable copy of its read-only SelectedItem: every selection change is copied
 * into the SelectedItem_ dependency property, so views can bind to the current node.
 */
using System.Windows;
using System.Windows.Controls;

namespace Module.Config
{
    public class ExtendedTreeView : TreeView
    {
        public static readonly DependencyProperty SelectedItem_Property = DependencyProperty.Register("SelectedItem_", typeof(object), typeof(ExtendedTreeView), new UIPropertyMetadata(null));

        public ExtendedTreeView() : base()
        {
            this.SelectedItemChanged += new RoutedPropertyChangedEventHandler<object>(ExtendedTreeView_SelectedItemChanged);
        }

        void ExtendedTreeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // A null selection is not copied, so SelectedItem_ keeps the last non-null item when
            // the tree's selection is cleared.
            if (SelectedItem != null) SetValue(SelectedItem_Property, SelectedItem);
        }

        public object SelectedItem_
        {
            get
            {
                return GetValue(SelectedItem_Property);
            }
            // Setting this only stores the value; it does not select a matching node in the tree.
            set
            {
                SetValue(SelectedItem_Property, value);
            }
        }
    }
}
