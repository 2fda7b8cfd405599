/*
 * Main window of a proxy client: connecting fetches a node through _apiClient, builds a config for
 * _xrayManager, starts the core, points the system proxy at its local HTTP port and runs a
 * heartbeat every 60 seconds. _state, written only by ApplyButtonState, guards the connect button
 * and lets a slow node request notice it was overtaken. DisconnectAsync is the shared teardown
 * used by the button, tray menu, heartbeat expiry, unexpected core exit and connect failures.
 * Closing only hides the window to the tray; ExitApp, reached from the tray menu, shuts the
 * application down. Recharge, agent and UID-copy actions also live here.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using DorveFen.Models;
using DorveFen.Services;
using Application = System.Windows.Application;
using Color = System.Windows.Media.Color;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using ContextMenuStrip = System.Windows.Forms.ContextMenuStrip;
using NotifyIcon = System.Windows.Forms.NotifyIcon;

namespace DorveFen
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Static brushes, so one instance of each is reused by every SetStatusChip and
        /// ApplyButtonState call.
        /// </summary>
        private static readonly SolidColorBrush ColorPrimary = new(Color.FromRgb(0x00, 0x00, 0x00));
        private static readonly SolidColorBrush ColorBg = new(Color.FromRgb(0xFF, 0xFF, 0xFF));
        private static readonly SolidColorBrush ColorTextSub = new(Color.FromRgb(0x55, 0x55, 0x55));
        private static readonly SolidColorBrush ColorTextMute = new(Color.FromRgb(0x99, 0x99, 0x99));
        private static readonly SolidColorBrush ColorNeutralBg = new(Color.FromRgb(0xF8, 0xF8, 0xF8));
        private static readonly SolidColorBrush ColorBorder = new(Color.FromRgb(0xEA, 0xEA, 0xEA));

        /// <summary>
        /// One client serves the UID prefetch, connecting, recharging and each HeartbeatService,
        /// which receives it as a constructor argument.
        /// </summary>
        private readonly ApiClient _apiClient = new();
        /// <summary>
        /// Lives as long as the window and is reused across connections, so its UnexpectedExit
        /// handler is attached on each connect and detached on each disconnect.
        /// </summary>
        private readonly XrayProcessManager _xrayManager = new();
        /// <summary>
        /// Non-null only from a successful heartbeat start until the next DisconnectAsync, which
        /// stops it and clears the field.
        /// </summary>
        private HeartbeatService? _heartbeat;
        private NotifyIcon? _trayIcon;
        private ConnState _state = ConnState.Disconnected;
        /// <summary>
        /// Built lazily on the first Connecting state and reused afterwards.
        /// </summary>
        private Storyboard? _ringStoryboard;

        public MainWindow()
        {
            InitializeComponent();
            SetupTrayIcon();
            ApplyButtonState(ConnState.Disconnected);
            SetStatusChip("未连接", "neutral");

            // Cancelling the close keeps the process, core and proxy running while the window sits
            // in the tray.
            Closing += (_, e) =>
            {
                e.Cancel = true;
                Hide();
            };

            // The task is discarded on purpose; PrefetchUidAsync catches every exception, so the
            // dropped task cannot fault.
            _ = PrefetchUidAsync();
        }

        /// <summary>
        /// Shows the UID before any connect; any failure or empty UID leaves UidText unchanged, and
        /// ConnectAsync may fill it later.
        /// </summary>
        private async Task PrefetchUidAsync()
        {
            try
            {
                var resp = await _apiClient.GetNodeAsync();
                if (resp.Code == 200 && resp.Data is not null && !string.IsNullOrEmpty(resp.Data.Uid))
                {
                    UpdateUidText(resp.Data.Uid);
                }
            }
            catch { }
        }

        private void UpdateUidText(string uid)
        {
            UidText.Text = "UID: " + uid;
            UidText.Visibility = Visibility.Visible;
        }

        private void UidText_Click(object sender, MouseButtonEventArgs e)
        {
            // While the copied message shows, the clipboard already holds the UID.
            if (string.IsNullOrEmpty(UidText.Text) || UidText.Text == "UID 已复制") return;
            // Strips the prefix that UpdateUidText adds, so "UID: abc" yields "abc".
            var uid = UidText.Text.Replace("UID: ", "").Trim();
            if (string.IsNullOrEmpty(uid)) return;
            // Clipboard.SetText can throw when another process holds the clipboard; the handler
            // then does nothing.
            try
            {
                System.Windows.Clipboard.SetText(uid);
                // The prefixed text is saved so the one-shot timer can restore it after 1.2
                // seconds; the timer stops itself on its first tick.
                var old = UidText.Text;
                UidText.Text = "UID 已复制";
                var timer = new System.Windows.Threading.DispatcherTimer
                {
                    Interval = TimeSpan.FromSeconds(1.2)
                };
                timer.Tick += (_, _) => { UidText.Text = old; timer.Stop(); };
                timer.Start();
            }
            catch { }
        }

        /// <summary>
        /// The icon comes from the Assets/app.ico resource; its menu offers restoring the window,
        /// disconnecting and exiting, and a double-click also restores.
        /// </summary>
        private void SetupTrayIcon()
        {
            var iconStream = System.Windows.Application.GetResourceStream(
                new Uri("pack://application:,,,/Assets/app.ico"));
            _trayIcon = new NotifyIcon
            {
                Icon = new Icon(iconStream.Stream),
                Visible = true,
                Text = "云桥 - 未连接"
            };

            var menu = new ContextMenuStrip();
            menu.Items.Add("显示窗口", null, (_, _) => ShowMainWindow());
            menu.Items.Add("断开连接", null, async (_, _) => await DisconnectAsync());
            menu.Items.Add("退出", null, (_, _) => ExitApp());
            _trayIcon.ContextMenuStrip = menu;
            _trayIcon.DoubleClick += (_, _) => ShowMainWindow();
        }

        /// <summary>
        /// Setting WindowState to Normal after Show restores a minimized window, and Activate
        /// brings it to the front.
        /// </summary>
        private void ShowMainWindow()
        {
            Show();
            WindowState = WindowState.Normal;
            Activate();
        }

        /// <summary>
        /// The heartbeat stops first so it cannot raise Expired during shutdown; the core is
        /// stopped only when Connected, and the proxy is disabled whatever the state. Disposing the
        /// tray icon removes it from the notification area before Shutdown.
        /// </summary>
        private void ExitApp()
        {
            _heartbeat?.Stop();
            if (_state == ConnState.Connected)
            {
                _xrayManager.Stop();
            }
            SystemProxyManager.Disable();
            _trayIcon?.Dispose();
            Application.Current.Shutdown();
        }

        /// <summary>
        /// The Connecting check backs up the disabled button, since a click during a connect would
        /// start a second one.
        /// </summary>
        private async void ConnectButton_Click(object sender, MouseButtonEventArgs e)
        {
            if (_state == ConnState.Connecting) return;
            if (_state == ConnState.Connected)
            {
                await DisconnectAsync();
            }
            else
            {
                await ConnectAsync();
            }
        }

        /// <summary>
        /// Connecting is set first so that the click guard and the stale check after the request
        /// both apply. The core starts, then the proxy is enabled, then the heartbeat; Connected is
        /// set only once all of them succeed.
        /// </summary>
        private async Task ConnectAsync()
        {
            ApplyButtonState(ConnState.Connecting);
            SetStatusChip("正在获取节点...", "neutral");

            try
            {
                var resp = await _apiClient.GetNodeAsync();
                // A disconnect, or another connect that finished, came while the request was out.
                if (_state != ConnState.Connecting) return;
                // A non-200 code or missing data resets the UI and shows the server's message;
                // code 403 also opens the recharge dialog.
                if (resp.Code != 200 || resp.Data is null)
                {
                    ApplyButtonState(ConnState.Disconnected);
                    SetStatusChip("连接失败", "error");
                    System.Windows.MessageBox.Show(this, resp.Msg, "连接失败");
                    if (resp.Code == 403) OpenRechargeDialog();
                    return;
                }

                var node = resp.Data;
                ExpireText.Text = "有效期至: " + node.ExpireTime;
                ExpireText.Visibility = Visibility.Visible;
                if (!string.IsNullOrEmpty(node.Uid))
                {
                    UpdateUidText(node.Uid);
                }

                // The handler is attached before Start so an exit once the core is running reaches
                // OnXrayUnexpectedExit; DisconnectAsync detaches it, keeping one subscription per
                // connection.
                var xrayConfig = XrayConfigBuilder.BuildVlessConfig(node.Node);
                _xrayManager.UnexpectedExit += OnXrayUnexpectedExit;
                _xrayManager.Start(xrayConfig);
                SystemProxyManager.Enable(XrayConfigBuilder.HttpProxyPort);

                // A new heartbeat per connection, polling every 60 seconds, with expiry routed to
                // OnExpired.
                _heartbeat = new HeartbeatService(_apiClient);
                _heartbeat.Expired += OnExpired;
                _heartbeat.Start(TimeSpan.FromSeconds(60));

                ApplyButtonState(ConnState.Connected);
                SetStatusChip("已连接", "success");
                UpdateTrayText("已连接");
            }
            catch (ApiHttpException httpEx)
            {
                // Only the UI is reset here, and the body is cut to 500 characters, so a
                // 2,000-character body shows its first 500.
                ApplyButtonState(ConnState.Disconnected);
                SetStatusChip("连接失败", "error");
                var body = httpEx.RawBody.Length > 500 ? httpEx.RawBody[..500] : httpEx.RawBody;
                ShowDebugErrorDialog($"服务器错误 (HTTP {httpEx.HttpCode})", body);
            }
            catch (Exception ex)
            {
                // Stops whatever had started, so the core, its exit handler and the proxy are not
                // left behind.
                await DisconnectAsync();
                // Set after DisconnectAsync because that call resets the status chip to the
                // neutral disconnected text.
                SetStatusChip("网络异常", "error");
                ShowDebugErrorDialog("连接异常: " + ex.GetType().Name, ex.ToString());
            }
        }

        /// <summary>
        /// The heartbeat event is marshalled onto the UI thread through Dispatcher before showing
        /// the message and disconnecting.
        /// </summary>
        private async void OnExpired()
        {
            await Dispatcher.InvokeAsync(async () =>
            {
                System.Windows.MessageBox.Show(this, "检测到账号已过期，已自动断开连接。", "已过期");
                await DisconnectAsync();
            });
        }

        /// <summary>
        /// Marshalled to the UI thread as well; ShowDialog blocks, so DisconnectAsync runs only
        /// after the user closes the error window.
        /// </summary>
        private void OnXrayUnexpectedExit(string reason)
        {
            Dispatcher.Invoke(async () =>
            {
                SetStatusChip("连接已中断", "error");
                ShowDebugErrorDialog("Xray 进程意外退出", reason);
                await DisconnectAsync();
            });
        }

        /// <summary>
        /// Heartbeat teardown uses null checks, so the method also runs after a partly finished
        /// connect. Stop runs on a thread-pool thread so the UI thread is not blocked while the
        /// core shuts down, and the proxy is disabled only after it returns.
        /// </summary>
        private async Task DisconnectAsync()
        {
            _heartbeat?.Stop();
            _heartbeat = null;
            _xrayManager.UnexpectedExit -= OnXrayUnexpectedExit;
            await Task.Run(() => _xrayManager.Stop());
            SystemProxyManager.Disable();

            ApplyButtonState(ConnState.Disconnected);
            SetStatusChip("未连接", "neutral");
            ExpireText.Visibility = Visibility.Collapsed;
            UpdateTrayText("未连接");
        }

        /// <summary>
        /// "success" and "error" select their styles; any other string, such as "neutral", gets the
        /// muted default.
        /// </summary>
        private void SetStatusChip(string text, string state)
        {
            StatusText.Text = text;
            switch (state)
            {
                case "success":
                    StatusText.Foreground = ColorPrimary;
                    StatusDot.Fill = ColorPrimary;
                    StatusPill.Background = ColorNeutralBg;
                    // Only the error style sets BorderBrush, so the other styles zero the
                    // thickness to hide the border left by an earlier error.
                    StatusPill.BorderThickness = new Thickness(0.0);
                    break;
                case "error":
                    StatusText.Foreground = new SolidColorBrush(Color.FromRgb(0x05, 0x05, 0x05));
                    StatusDot.Fill = ColorTextSub;
                    StatusPill.Background = ColorNeutralBg;
                    StatusPill.BorderBrush = ColorBorder;
                    StatusPill.BorderThickness = new Thickness(1.0);
                    break;
                default:
                    StatusText.Foreground = ColorTextSub;
                    StatusDot.Fill = ColorTextMute;
                    StatusPill.Background = ColorNeutralBg;
                    StatusPill.BorderThickness = new Thickness(0.0);
                    break;
            }
        }

        /// <summary>
        /// The only writer of _state. Connecting changes just the label, disables the button and
        /// starts the ring, keeping the colours of the Disconnected state it always follows in
        /// ConnectAsync.
        /// </summary>
        private void ApplyButtonState(ConnState state)
        {
            _state = state;
            switch (state)
            {
                case ConnState.Disconnected:
                    ConnectButton.Background = ColorPrimary;
                    ConnectButton.BorderThickness = new Thickness(0.0);
                    PowerIcon.Stroke = ColorBg;
                    ConnectText.Foreground = ColorBg;
                    ConnectText.Text = "点击连接";
                    ConnectButtonShadow.Opacity = 0.35;
                    StopRingAnimation();
                    ConnectButton.IsEnabled = true;
                    break;
                case ConnState.Connecting:
                    ConnectText.Text = "连接中...";
                    ConnectButton.IsEnabled = false;
                    StartRingAnimation();
                    break;
                case ConnState.Connected:
                    ConnectButton.Background = ColorBg;
                    ConnectButton.BorderBrush = ColorPrimary;
                    ConnectButton.BorderThickness = new Thickness(2.0);
                    PowerIcon.Stroke = ColorPrimary;
                    ConnectText.Foreground = ColorPrimary;
                    ConnectText.Text = "已连接";
                    ConnectButtonShadow.Opacity = 0.0;
                    StopRingAnimation();
                    ConnectButton.IsEnabled = true;
                    break;
            }
        }

        /// <summary>
        /// The storyboard turns RingRotate's Angle from 0 to 360 once a second, forever; Begin with
        /// isControllable true is needed for the later Stop(this) to take effect.
        /// </summary>
        private void StartRingAnimation()
        {
            RingView.Visibility = Visibility.Visible;
            if (_ringStoryboard is null)
            {
                var anim = new DoubleAnimation(0.0, 360.0, new Duration(TimeSpan.FromSeconds(1.0)))
                {
                    RepeatBehavior = RepeatBehavior.Forever
                };
                Storyboard.SetTarget(anim, RingRotate);
                Storyboard.SetTargetProperty(anim, new PropertyPath(System.Windows.Media.RotateTransform.AngleProperty));
                _ringStoryboard = new Storyboard();
                _ringStoryboard.Children.Add(anim);
            }
            _ringStoryboard.Begin(this, true);
        }

        private void StopRingAnimation()
        {
            RingView.Visibility = Visibility.Collapsed;
            _ringStoryboard?.Stop(this);
            // Resets the angle so the next spin starts from zero.
            RingRotate.Angle = 0;
        }

        private void TopUpButton_Click(object sender, MouseButtonEventArgs e)
        {
            OpenUrl("https://portal.example");
        }

        /// <summary>
        /// UseShellExecute must be true for a URL to open in the default browser; a failure is
        /// reported in a message box.
        /// </summary>
        private void OpenUrl(string url)
        {
            try
            {
                Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(this, "无法打开浏览器：" + ex.Message, "错误");
            }
        }

        private void RechargeButton_Click(object sender, MouseButtonEventArgs e)
        {
            OpenRechargeDialog();
        }

        /// <summary>
        /// Returns without a request if the dialog was cancelled or no code was entered. A
        /// successful recharge only updates ExpireText and leaves any running connection untouched.
        /// </summary>
        private async void OpenRechargeDialog()
        {
            var dialog = new RechargeDialog { Owner = this };
            if (dialog.ShowDialog() != true || string.IsNullOrEmpty(dialog.EnteredCode)) return;

            try
            {
                var resp = await _apiClient.RechargeAsync(dialog.EnteredCode);
                if (resp.Code == 200 && resp.Data is not null)
                {
                    ExpireText.Text = "有效期至: " + resp.Data.NewExpireTime;
                    ExpireText.Visibility = Visibility.Visible;
                    System.Windows.MessageBox.Show(this, resp.Msg, "充值成功");
                }
                else
                {
                    System.Windows.MessageBox.Show(this, resp.Msg, "充值失败");
                }
            }
            catch (ApiHttpException httpEx)
            {
                // The full body is shown here, unlike the 500-character cut in ConnectAsync.
                ShowDebugErrorDialog($"服务器错误 (HTTP {httpEx.HttpCode})", httpEx.RawBody);
            }
            catch (Exception)
            {
                System.Windows.MessageBox.Show(this, "网络连接异常", "错误");
            }
        }

        private void AgentButton_Click(object sender, MouseButtonEventArgs e)
        {
            var dialog = new AgentDialog { Owner = this };
            dialog.ShowDialog();
        }

        /// <summary>
        /// Guards against calls made before SetupTrayIcon has created the icon.
        /// </summary>
        private void UpdateTrayText(string status)
        {
            if (_trayIcon is not null)
            {
                _trayIcon.Text = "云桥 - " + status;
            }
        }

        /// <summary>
        /// Builds a read-only, wrapping, scrollable 480 by 320 window centred on this one. It is
        /// modal, so the caller continues only after the user closes it.
        /// </summary>
        private void ShowDebugErrorDialog(string title, string detail)
        {
            var textBox = new System.Windows.Controls.TextBox
            {
                Text = detail,
                IsReadOnly = true,
                TextWrapping = System.Windows.TextWrapping.Wrap,
                AcceptsReturn = true,
                VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
                Margin = new System.Windows.Thickness(8)
            };
            var window = new System.Windows.Window
            {
                Title = title,
                Width = 480,
                Height = 320,
                Owner = this,
                Content = new System.Windows.Controls.ScrollViewer { Content = textBox },
                WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner
            };
            window.ShowDialog();
        }
    }
}
