/*
 * Tells the user whether a config save succeeded by sending an OK-only DialogMessage through the
 * default MVVM Light messenger to whichever recipient handles those messages.
 */
namespace Module.Config.ViewModel
{
    using GalaSoft.MvvmLight.Messaging;
    using System.Windows;


    public static class DialogHelpers
    {
        public static void SaveConfigMessage(bool saveSuccessful)
        {
            string str = saveSuccessful ? "Successfully changed!" : "Error saving config file!";

            var dm = new DialogMessage(
                                str,
                                null)
            {
                Button = MessageBoxButton.OK,
                Caption = "Saving Config File",
            };

            Messenger.Default.Send(dm);
        }
    }
}
