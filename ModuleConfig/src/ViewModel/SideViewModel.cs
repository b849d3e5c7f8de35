/*
 * Holds the side navigation: a list of module view models resolved from the service locator, and
 * the selected entry. Changes to SelectedNode are broadcast through Messenger as
 * PropertyChangedMessage<object>, which is how SensorViewModel learns about a newly selected
 * sensor.
 */
using System.Collections.ObjectModel;
using GalaSoft.MvvmLight;
using Module.Config.ViewModel.Modules;
using CommonServiceLocator;

namespace Module.Config.ViewModel
{
	public class SideViewModel : ViewModelBase
	{
        #region Private

        private ObservableCollection<ViewModelBase> m_modules;

        private object m_selectedNode;

        #endregion

        #region Public

        public ObservableCollection<ViewModelBase> Modules
        {
            get { return m_modules; }
            set
            {
                m_modules = value;
                RaisePropertyChanged("Modules");
            }
        }

        public object SelectedNode
        {
            get { return m_selectedNode; }
            set
            {
                var oldValue = m_selectedNode;
                m_selectedNode = value;
                // The broadcast flag sends the old and new values to every registered recipient,
                // and this happens even when the same node is assigned again.
                RaisePropertyChanged<object>("SelectedNode", oldValue, m_selectedNode, true);
            }
        }

        #endregion

		public SideViewModel()
		{            
            Modules = new ObservableCollection<ViewModelBase>()
                {
                    ServiceLocator.Current.GetInstance<ServiceControlViewModel>(),
					ServiceLocator.Current.GetInstance<AvigilonViewModel>(),
                    ServiceLocator.Current.GetInstance<ValvoroViewModel>(),
                };

		    // Starts on the AvigilonViewModel entry. It is resolved from the locator again, so it
		    // is the same object as the list entry only if the locator returns a shared instance.
		    SelectedNode = ServiceLocator.Current.GetInstance<AvigilonViewModel>();
		}
	}
}
