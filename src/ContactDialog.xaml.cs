/*
 * Modal dialog that shows a support contact number in its message text; the copy button puts that
 * same number on the clipboard and confirms with a message box.
 */
using System.Windows;

namespace DorveFen
{
    public partial class ContactDialog : Window
    {
        private const string AgentQq = "123456789";

        public ContactDialog()
        {
            InitializeComponent();
            MessageText.Text = $"请添加专属客服 QQ：{AgentQq} 验证申请并开通代理权限。";
        }

        private void Copy_Click(object sender, RoutedEventArgs e)
        {
            Clipboard.SetText(AgentQq);
            MessageBox.Show(this, "QQ 号已复制到剪贴板", "提示");
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
