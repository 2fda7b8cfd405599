/*
 * Modal dialog for entering an activation code. Confirm trims the input, rejects an empty code
 * with a message, then stores it in EnteredCode and sets DialogResult to true; Cancel sets false.
 * The hint shows only while the box is empty.
 */
using System.Windows;
using System.Windows.Controls;

namespace DorveFen
{
    public partial class RechargeDialog : Window
    {
        /// <summary>
        /// Stays null unless Confirm accepts a code, so callers check both DialogResult and this
        /// value.
        /// </summary>
        public string? EnteredCode { get; private set; }

        public RechargeDialog()
        {
            InitializeComponent();
        }

        private void CodeBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            HintText.Visibility = string.IsNullOrEmpty(CodeBox.Text)
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        private void Confirm_Click(object sender, RoutedEventArgs e)
        {
            var code = CodeBox.Text.Trim();
            if (string.IsNullOrEmpty(code))
            {
                MessageBox.Show(this, "激活码不能为空", "提示");
                return;
            }
            EnteredCode = code;
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
