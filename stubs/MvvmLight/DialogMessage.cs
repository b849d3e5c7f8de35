/*
 * Stand-in for MVVM Light's DialogMessage, which the served MVVM Light packages no longer hold:
 * a message box request (text, caption, buttons) sent through the Messenger, whose callback the
 * recipient calls with the user's answer. Compiled into ModuleConfig.
 */
using System;
using System.Windows;

namespace GalaSoft.MvvmLight.Messaging
{
    public class DialogMessage : GenericMessage<string>
    {
        private readonly Action<MessageBoxResult> m_callback;

        public DialogMessage(string content, Action<MessageBoxResult> callback)
            : base(content)
        {
            m_callback = callback;
        }

        public string Caption { get; set; }

        public MessageBoxButton Button { get; set; }

        public void ProcessCallback(MessageBoxResult result)
        {
            if (m_callback != null)
                m_callback(result);
        }
    }
}
