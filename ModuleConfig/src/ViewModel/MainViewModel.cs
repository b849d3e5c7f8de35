/*
 * Main window view model: it exposes the side panel's view model from the service locator and
 * swaps the content pane when the side panel's selected node changes, learning of that change
 * through messenger broadcasts instead of a direct reference.
 */
namespace Module.Config.ViewModel
{
    using GalaSoft.MvvmLight;
    using GalaSoft.MvvmLight.Messaging;
    using Module.Config.ViewModel.Modules;
    using Module.Valvoro.Core;
    using CommonServiceLocator;

    public class MainViewModel : ViewModelBase
    {
        public ViewModelBase Side
        {
            // Resolved from the service locator on every read instead of being stored here.
            get { return ServiceLocator.Current.GetInstance<SideViewModel>(); }
        }

        private ViewModelBase m_selectedModule;
        public ViewModelBase SelectedModule
        {
            get { return m_selectedModule; }
            set
            {
                m_selectedModule = value;
                RaisePropertyChanged("SelectedModule");
            }
        }

        public MainViewModel()
        {
            // The registration receives every PropertyChangedMessage<object> broadcast on the
            // default messenger, so the name check below keeps other properties from changing the
            // pane.
            Messenger.Default.Register<PropertyChangedMessage<object>>        // object is from SideViewModel->RaisePropertyChanged
            (
               this,
               (msg) =>
               {
                   // only care about SelectedNode being set
                   if (msg.PropertyName == "SelectedNode")
                   {
                       // A selected sensor maps to the locator's SensorViewModel; any other value
                       // is shown only if it is a ViewModelBase, otherwise SelectedModule becomes
                       // null and the pane is emptied.
                       if (msg.NewValue is RedSensor)
                           SelectedModule = ServiceLocator.Current.GetInstance<SensorViewModel>();
                       else
                           SelectedModule = msg.NewValue as ViewModelBase;
                   }
               }
            );
        }
    }
}
