/*
 * Registers the app state and the view models in the MvvmLight SimpleIoc container when the type
 * is first used, and points CommonServiceLocator at that container. Each property then resolves
 * its view model through ServiceLocator.Current, so views bound to this locator share the
 * container's instances.
 */
namespace Module.Config.ViewModel
{
    using GalaSoft.MvvmLight;
    using GalaSoft.MvvmLight.Ioc;
    using CommonServiceLocator;
    using Module.Config.Model;
    using Module.Config.ViewModel.Modules;
    
    public class ViewModelLocator
    {
        static ViewModelLocator()
        {
            // Must run before any property getter, because ServiceLocator.Current resolves through
            // this provider.
            ServiceLocator.SetLocatorProvider(() => SimpleIoc.Default);
        
            if (ViewModelBase.IsInDesignModeStatic)
            {
            }
            else
            {
            }
        
            SimpleIoc.Default.Register<AppState>();
            SimpleIoc.Default.Register<MainViewModel>();
            SimpleIoc.Default.Register<SideViewModel>();
            SimpleIoc.Default.Register<ValvoroViewModel>();
            SimpleIoc.Default.Register<AvigilonViewModel>();
            // Passing true builds the sensor view model at registration instead of on first
            // request.
            SimpleIoc.Default.Register<SensorViewModel>(true);
            SimpleIoc.Default.Register<ServiceControlViewModel>();
        }

        public MainViewModel Main
        {
            get
            {
                // SimpleIoc caches the default instance, so repeated reads return the same
                // MainViewModel.
                return ServiceLocator.Current.GetInstance<MainViewModel>();
            }
        }
        public SideViewModel Side
        {
            get
            {
                return ServiceLocator.Current.GetInstance<SideViewModel>();
            }
        }

        public ValvoroViewModel Valvoro
        {
            get
            {
                return ServiceLocator.Current.GetInstance<ValvoroViewModel>();
            }
        }
        public AvigilonViewModel Avigilon
        {
            get
            {
                return ServiceLocator.Current.GetInstance<AvigilonViewModel>();
            }
        }

        public SensorViewModel Sensor
        {
            get
            {
                return ServiceLocator.Current.GetInstance<SensorViewModel>();
            }
        }

        public ServiceControlViewModel ServiceControl
        {
            get
            {
                return ServiceLocator.Current.GetInstance<ServiceControlViewModel>();
            }
        }

        public static void Cleanup()
        {
            
        }
    }
}
