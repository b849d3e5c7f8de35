/*
 * Hosts the side panel layout, loading its markup with no logic of its own.
 */
using System.Windows;
using System.Windows.Controls;

namespace Module.Config.Views
{
    /// <summary>
    /// Interaction logic for SideView.xaml
    /// </summary>
    public partial class SideView : UserControl
    {
        public SideView()
        {
            InitializeComponent();
        }
    }
}
