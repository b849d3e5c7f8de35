namespace Module.Config.Views.Modules
{
    using System.Windows.Controls;

    /// <summary>
    /// AvigilonView.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class AvigilonView : UserControl
    {
        public AvigilonView()
        {
            // Loads the markup.
            this.InitializeComponent();
        }
    }
}
