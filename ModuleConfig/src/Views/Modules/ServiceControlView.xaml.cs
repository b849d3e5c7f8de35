/*
 * Hosts the service control layout and only loads its markup; the code-behind adds no logic of its
 * own.
 */
using System.Windows;
using System.Windows.Controls;

namespace Module.Config.Views.Modules
{
    /// <summary>
    /// Interaction logic for ServiceControlView.xaml
    /// </summary>
    public partial class ServiceControlView : UserControl
    {
        public ServiceControlView()
        {
            InitializeComponent();
        }
    }
}
