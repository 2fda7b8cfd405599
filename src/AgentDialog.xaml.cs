/*
 * Dialog describing the agent programme, with its body built in code rather than markup: a rules
 * block that interpolates AgentMinQty and AgentCommissionRate, one line per entry of AgentTiers,
 * and a smaller grey footer. Apply closes this dialog and opens ContactDialog under the same
 * owner.
 */
using System.Windows;

namespace DorveFen
{
    public partial class AgentDialog : Window
    {
        private const int AgentMinQty = 5;
        private const int AgentCommissionRate = 35;

        /// <summary>
        /// Tiers render in array order as name, price and profit in yuan, so adding a tuple adds a
        /// line; for example a tuple of price 30 and profit 10 shows "¥30" and "¥10".
        /// </summary>
        private static readonly (string Name, int Price, int Profit)[] AgentTiers = new[]
        {
            ("月卡", 30, 10),
            ("季卡", 70, 20),
            ("年卡", 98, 30),
            ("永久卡", 129, 39)
        };

        public AgentDialog()
        {
            InitializeComponent();
            BuildContent();
        }

        /// <summary>
        /// Appends to ContentPanel, which must already exist, so it runs after InitializeComponent;
        /// a second call would add every block again.
        /// </summary>
        private void BuildContent()
        {
            ContentPanel.Children.Add(SectionTitle("代理规则"));
            ContentPanel.Children.Add(BodyText(
                $"· 每次拿货最低 {AgentMinQty} 个激活码起\n" +
                $"· 代理佣金比例 {AgentCommissionRate}%\n" +
                "· 拿货后可自行加价出售\n" +
                "· 激活码为不记名卡密，售出不退"
            ));

            ContentPanel.Children.Add(SectionTitle("代理价格表"));
            foreach (var (name, price, profit) in AgentTiers)
            {
                ContentPanel.Children.Add(BodyText($"{name} · 原价 ¥{price} · 利润 ¥{profit}"));
            }

            // Reuses BodyText and then overrides its size, colour and 24-unit top margin to set
            // the note apart from the price list.
            var footerNote = BodyText($"单次拿货满 {AgentMinQty} 张即可申请结算佣金。");
            footerNote.FontSize = 11;
            footerNote.Foreground = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0x99, 0x99, 0x99));
            footerNote.Margin = new Thickness(0, 24, 0, 0);
            ContentPanel.Children.Add(footerNote);
        }

        private static System.Windows.Controls.TextBlock SectionTitle(string text)
        {
            return new System.Windows.Controls.TextBlock
            {
                Text = text,
                FontSize = 14,
                FontWeight = FontWeights.Bold,
                Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0x00, 0x00, 0x00)),
                Margin = new Thickness(0, 16, 0, 6)
            };
        }

        private static System.Windows.Controls.TextBlock BodyText(string text)
        {
            return new System.Windows.Controls.TextBlock
            {
                Text = text,
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap,
                Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0x55, 0x55, 0x55))
            };
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();

        /// <summary>
        /// Owner is read after Close, so the contact dialog belongs to this dialog's owner instead
        /// of to a window that has already closed.
        /// </summary>
        private void Apply_Click(object sender, RoutedEventArgs e)
        {
            Close();
            var contactDialog = new ContactDialog { Owner = Owner };
            contactDialog.ShowDialog();
        }
    }
}
