/*
 * Filters keystrokes for the address, port and node boxes. Each PreviewKeyDown handler runs a key
 * test and marks the event handled when the key fails, which discards it. The port and node tests
 * allow only unshifted digits and a few editing and navigation keys. The address test also allows
 * the main-keyboard period.
 */
using System.Windows.Controls;
using System.Windows.Input;

namespace Module.Config.Views.Modules
{
    /// <summary>
    /// Interaction logic for ValvoroView.xaml
    /// </summary>
    public partial class ValvoroView : UserControl
    {
        public ValvoroView()
        {
            InitializeComponent();
        }



        /// <summary>
        /// IPv4アドレスのテキストボックス入力編集
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void txtIPv4Addr_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Preview runs before the text box inserts the character, so setting Handled here
            // keeps a rejected key out of the text.
            if (!isIPv4AddrInput(e.Key))
            {
                // 条件に合わなければキーイベントを破棄
                e.Handled = true;
            }

            base.OnKeyDown(e);
        }

        /// <summary>
        /// ポート番号のテキストボックス入力編集
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void txtPort_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (!isNumberInput(e.Key))
            {
                // 条件に合わなければキーイベントを破棄
                e.Handled = true;
            }

            base.OnKeyDown(e);
        }

        private void txtNode_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (!isNumberInput(e.Key))
            {
                // 条件に合わなければキーイベントを破棄
                e.Handled = true;
            }

            base.OnKeyDown(e);
        }



        /// <summary>
        /// 数値キー入力以外のキー入力は無効（左右移動、削除系は有効）
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        private bool isNumberInput(Key key)
        {
            // A key passes if it is a top-row digit, a numpad digit, or one of Back, Delete, Tab,
            // Right or Left. For example, A fails all three tests and is rejected, while D5
            // passes.
            if ((Key.D0 > key || key > Key.D9) &&
                (Key.NumPad0 > key || key > Key.NumPad9) &&
                (Key.Back != key && Key.Delete != key && Key.Tab != key && Key.Right != key && Key.Left != key))
            {
                return false;
            }

            // Shift is read from the live keyboard state rather than the event, so Shift+D8 is
            // refused even though D8 is in range; this also blocks Shift+Tab.
            if ((Keyboard.Modifiers & ModifierKeys.Shift) > 0)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// IPv4アドレス（数値,ピリオド（ドット））以外のキー入力無効（左右移動、削除系は有効）
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        private bool isIPv4AddrInput(Key key)
        {
            // Only OemPeriod is added here; the numpad decimal key is not listed, so it is
            // discarded.
            if (!isNumberInput(key) &&
                key != Key.OemPeriod)
            {
                return false;
            }

            if ((Keyboard.Modifiers & ModifierKeys.Shift) > 0)
            {
                return false;
            }

            return true;
        }
    }
}
