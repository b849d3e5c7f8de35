/*
 * Connects view-model requests to UI owned by the window. Through the MVVM Light messenger it
 * shows message boxes and open or save file dialogs, then hands the answers back to the requesting
 * callbacks. On close, two handlers run in subscription order: the XAML-wired handler disposes the
 * video-management view model first, then the handler added in the constructor cleans up the
 * locator.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

using GalaSoft.MvvmLight.Messaging;
using Module.Config.ViewModel;
using Module.Config.ViewModel.Modules;
using CommonServiceLocator;
using Microsoft.Win32;

namespace Module.Config
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();

            // Code to execute when the application is closing (eg, user hit the X button).
            Closing += (s, e) => ViewModelLocator.Cleanup();

            // Dialog
            Messenger.Default.Register<GalaSoft.MvvmLight.Messaging.DialogMessage>(this, (msg) =>
            {
                var result = MessageBox.Show(msg.Content, msg.Caption, msg.Button);
                msg.ProcessCallback(result);
            });

            // Plain text notices, such as an invalid restore file
            Messenger.Default.Register<string>(this, (msg) => MessageBox.Show(msg));

            //Registering view-related instances
            Messenger.Default.Register<NotificationMessageAction<string>>(this, (msg) =>
            {
                if (msg.Notification == "Open")
                {
                    var openFileDialog = new OpenFileDialog { Multiselect = false, Filter = "Config File|*.cfg", DefaultExt = "cfg" };

                    openFileDialog.ShowDialog(this);

                    // The callback runs whether or not the user confirmed the dialog, and it
                    // receives FileName as it stands.
                    msg.Execute(openFileDialog.FileName);
                }
            });
            // Both registrations receive every string action message, and each acts only on its
            // own notification text, so any other text is ignored.
            Messenger.Default.Register<NotificationMessageAction<string>>(this, (msg) =>
            {
                if (msg.Notification == "Save")
                {
                    var saveFileDialog = new SaveFileDialog { Filter = "Config File|*.cfg", DefaultExt = "cfg" };

                    saveFileDialog.ShowDialog(this);

                    msg.Execute(saveFileDialog.FileName);
                }
            });
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            AvigilonViewModel vm = ServiceLocator.Current.GetInstance<AvigilonViewModel>();
            vm.Dispose();
        }
    }
}
