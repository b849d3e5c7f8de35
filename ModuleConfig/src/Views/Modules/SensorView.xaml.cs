/*
 * Restricts typing in the sensor address, polling interval and send count boxes, using the same
 * key tests as the other module view. A failing key has its PreviewKeyDown marked handled and
 * never reaches the box. The ping check box has no handler here, and the Loaded handler does
 * nothing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Module.Config.Views.Modules
{
    /// <summary>
    /// Interaction logic for SensorView.xaml
    /// </summary>
    public partial class SensorView : UserControl
    {
        public SensorView()
        {
            InitializeComponent();
        }



        /// <summary>
        /// IPv4アドレスのテキストボックス入力有効化
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void txtIPv4Addr_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (!isIPv4AddrInput(e.Key))
            {
                // 条件に合わなければキーイベントを破棄
                e.Handled = true;
            }

            // The event is passed on to the control's OnKeyDown whether or not it was marked
            // handled.
            base.OnKeyDown(e);
        }

        /// <summary>
        /// ホストポーリング間隔のテキストボックス入力有効化
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void txtInterval_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Interval and count accept digits only, so no sign or decimal point can be typed.
            if (!isNumberInput(e.Key))
            {
                // 条件に合わなければキーイベントを破棄
                e.Handled = true;
            }

            base.OnKeyDown(e);
        }

        /// <summary>
        /// 送信回数のテキストボックス入力有効化
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void txtCount_PreviewKeyDown(object sender, KeyEventArgs e)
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
            // The ranges compare Key enum values, and D0 to D9 and NumPad0 to NumPad9 are
            // contiguous, so NumPad3 passes the second test. Home, End and Enter fail every test
            // and are rejected.
            if ((Key.D0 > key || key > Key.D9) &&
                (Key.NumPad0 > key || key > Key.NumPad9) &&
                (Key.Back != key && Key.Delete != key && Key.Tab != key && Key.Right != key && Key.Left != key))
            {
                return false;
            }

            // Digits typed with Shift held give symbols on common layouts, so any Shift state is
            // rejected.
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
            // For OemPeriod the digit test fails but the period check keeps it, so dots can be
            // typed between octets.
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

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
        }
    }
}
