/*
 * Drives a Windows VPN dial-up entry by running rasdial.exe with an entry name chosen from the
 * protocol drop-down, and shows connection state and public IP in a small window and a tray icon.
 * The username and a DPAPI-protected password are kept in a JSON file under the roaming
 * application data folder; they are loaded when the form is built and written before each connect
 * attempt. A 3-second timer, the form's Load event and protocol changes all call
 * RefreshStatusAsync, which lists active connections through rasdial and then queries a public-IP
 * endpoint. A user close is turned into a hide unless the tray exit item has set _allowClose.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
namespace DorbeVio
{
    public class Form1 : Form
    {
        // ---------- 상수 / 설정 ----------

        private const string VpnNameL2tp = "nenevpn";
        private const string VpnNamePptp = "nenevpn_pptp";
        /// <summary>
        /// Chooses the phone-book entry that is dialed and matched in status output; anything other
        /// than "PPTP" in the box, including no selection, falls back to the L2TP entry.
        /// </summary>
        private string CurrentVpnName =>
            _protocolBox.SelectedItem?.ToString() == "PPTP"
                ? VpnNamePptp : VpnNameL2tp;

        private static readonly string ConfigDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "nenevpn");

        private static readonly string ConfigFile = Path.Combine(ConfigDir, "config.json");

        /// <summary>
        /// The NENEVPN_IP_URL environment variable overrides the endpoint; it is read once when the
        /// type initialises, and the response body is shown after trimming.
        /// </summary>
        private static readonly string IpLookupUrl =
            Environment.GetEnvironmentVariable("NENEVPN_IP_URL") ?? "https://api.ipify.org";

        /// <summary>
        /// Connection state seen by the previous refresh; only a false-to-true change shows the
        /// balloon and hides the window.
        /// </summary>
        private bool _wasConnected;
        /// <summary>
        /// Set only by the tray exit item; while it is false, a user-initiated close becomes a
        /// hide.
        /// </summary>
        private bool _allowClose;

        // ---------- UI 컨트롤 ----------

        private readonly Label _titleLabel = new();
        private readonly Label _statusLabel = new();
        private readonly Label _ipLabel = new();
        private readonly Label _protocolLbl = new();
        private readonly ComboBox _protocolBox = new();
        private readonly TextBox _userBox = new();
        private readonly TextBox _passBox = new();
        private readonly Button _connectBtn = new();
        private readonly Button _disconnectBtn = new();
        /// <summary>
        /// A WinForms timer raises Tick on the UI thread, so the refresh handler can update
        /// controls directly.
        /// </summary>
        private readonly System.Windows.Forms.Timer _timer = new();
        /// <summary>
        /// One client is reused for every IP lookup across all refreshes.
        /// </summary>
        private readonly HttpClient _http = new();

        // ---------- 트레이 ----------
        private readonly NotifyIcon _trayIcon = new();
        private readonly ContextMenuStrip _trayMenu = new();

        public Form1()
        {
            // ---------- 폼 초기화 ----------
            Text = "nenevpn 고정 IP VPN 접속기";
            Width = 420;
            Height = 320;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;

            // 창 아이콘 (리소스 임베드)
            Icon = LoadEmbeddedIcon();

            // ---------- UI 구성 ----------

            _titleLabel.Text = "nenevpn VPN 접속기";
            _titleLabel.Font = new Font("맑은 고딕", 14, FontStyle.Bold);
            _titleLabel.AutoSize = true;
            _titleLabel.Location = new Point(20, 15);

            _statusLabel.Text = "상태: 연결 안됨";
            _statusLabel.AutoSize = true;
            _statusLabel.ForeColor = Color.Firebrick;
            _statusLabel.Font = new Font("맑은 고딕", 10, FontStyle.Bold);
            _statusLabel.Location = new Point(20, 60);

            _ipLabel.Text = "현재 IP: 확인 중...";
            _ipLabel.AutoSize = true;
            _ipLabel.Location = new Point(20, 90);

            // ---------- 접속 방식 ----------
            _protocolLbl.Text = "접속 방식";
            _protocolLbl.AutoSize = true;
            _protocolLbl.Location = new Point(20, 130);

            _protocolBox.Location = new Point(100, 127);
            _protocolBox.Width = 280;
            _protocolBox.DropDownStyle = ComboBoxStyle.DropDownList;
            _protocolBox.Items.AddRange(new object[] { "L2TP", "PPTP" });
            _protocolBox.SelectedIndex = 0;
            // Re-checks status at once, so the label matches the newly chosen entry name instead
            // of waiting for the next tick.
            _protocolBox.SelectedIndexChanged += async (_, _) => await RefreshStatusAsync();

            var userLbl = new Label { Text = "아이디", AutoSize = true, Location = new Point(20, 160) };
            _userBox.Location = new Point(100, 157);
            _userBox.Width = 280;

            var passLbl = new Label { Text = "비밀번호", AutoSize = true, Location = new Point(20, 190) };
            _passBox.Location = new Point(100, 187);
            _passBox.Width = 280;
            _passBox.UseSystemPasswordChar = true;

            _connectBtn.Text = "연결하기";
            _connectBtn.Location = new Point(100, 230);
            _connectBtn.Width = 130;
            _connectBtn.Height = 35;
            _connectBtn.Click += async (_, _) => await ConnectAsync();

            _disconnectBtn.Text = "연결끊기";
            _disconnectBtn.Location = new Point(250, 230);
            _disconnectBtn.Width = 130;
            _disconnectBtn.Height = 35;
            // Disconnect hangs up both entries whatever protocol is selected; the label catches up
            // on a later refresh.
            _disconnectBtn.Click += (_, _) => Disconnect();

            Controls.AddRange(new Control[]
            {
                _titleLabel, _statusLabel, _ipLabel,
                _protocolLbl, _protocolBox,
                userLbl, _userBox, passLbl, _passBox,
                _connectBtn, _disconnectBtn
            });

            // ---------- 트레이 설정 ----------
            SetupTrayIcon();

            // ---------- 자격증명 로드 ----------
            LoadSavedCredentials();

            // ---------- 자동 갱신 ----------
            _timer.Interval = 3000;
            _timer.Tick += async (_, _) => await RefreshStatusAsync();
            _timer.Start();

            Load += async (_, _) => await RefreshStatusAsync();

            // 최소화 또는 닫기 시 트레이로 숨김
            Resize += (_, _) =>
            {
                // Minimising sends the window to the tray; ShowWindow undoes this by resetting
                // WindowState to Normal.
                if (WindowState == FormWindowState.Minimized)
                    Hide();
            };

            FormClosing += (_, e) =>
            {
                // Only UserClosing is intercepted (title-bar X, Alt+F4); other close reasons, such
                // as a Windows shutdown, pass through.
                if (!_allowClose && e.CloseReason == CloseReason.UserClosing)
                {
                    e.Cancel = true;
                    Hide();
                }
            };
        }

        // ---------- 트레이 아이콘 ----------
        private void SetupTrayIcon()
        {
            var openItem = new ToolStripMenuItem("열기", null, (_, _) => ShowWindow());
            // _allowClose is set before Application.Exit so the FormClosing handler lets the close
            // through; hiding the icon first removes it from the tray at once.
            var exitItem = new ToolStripMenuItem("종료", null, (_, _) =>
            {
                _allowClose = true;
                _trayIcon.Visible = false;
                Application.Exit();
            });

            var connectItem = new ToolStripMenuItem("연결하기", null, async (_, _) => await ConnectAsync());
            var disconnectItem = new ToolStripMenuItem("연결끊기", null, (_, _) => Disconnect());

            _trayMenu.Items.Add(openItem);
            _trayMenu.Items.Add(new ToolStripSeparator());
            _trayMenu.Items.Add(connectItem);
            _trayMenu.Items.Add(disconnectItem);
            _trayMenu.Items.Add(new ToolStripSeparator());
            _trayMenu.Items.Add(exitItem);

            _trayIcon.Icon = LoadEmbeddedIcon();
            _trayIcon.Text = "nenevpn VPN 접속기";
            _trayIcon.ContextMenuStrip = _trayMenu;
            _trayIcon.Visible = true;
            _trayIcon.DoubleClick += (_, _) => ShowWindow();
            // A left single-click also opens the window; the right button is left to the context
            // menu.
            _trayIcon.MouseClick += (_, e) =>
            {
                if (e.Button == MouseButtons.Left)
                    ShowWindow();
            };
        }

        /// <summary>
        /// Takes the first manifest resource whose name ends with nenevpn.ico, ignoring case; First
        /// throws if there is none, so building both the form and the tray needs that embedded
        /// icon.
        /// </summary>
        private static System.Drawing.Icon LoadEmbeddedIcon()
        {
            var asm = Assembly.GetExecutingAssembly();
            var resourceName = asm.GetManifestResourceNames()
                .First(n => n.EndsWith("nenevpn.ico", StringComparison.OrdinalIgnoreCase));
            using var stream = asm.GetManifestResourceStream(resourceName)!;
            return new System.Drawing.Icon(stream);
        }

        private void ShowWindow()
        {
            Show();
            WindowState = FormWindowState.Normal;
            Activate();
        }

        // ---------- 자격증명 저장/로드 ----------
        private void LoadSavedCredentials()
        {
            // Any failure reading or parsing the file leaves the boxes empty instead of stopping
            // startup.
            try
            {
                if (File.Exists(ConfigFile))
                {
                    var json = File.ReadAllText(ConfigFile);
                    // Missing keys yield empty strings, and the "pass" value goes through
                    // UnprotectPassword, which also accepts plain text.
                    var data = JsonSerializer.Deserialize<Dictionary<string, string>>(json);
                    if (data is not null)
                    {
                        _userBox.Text = data.GetValueOrDefault("user", "");
                        _passBox.Text = UnprotectPassword(data.GetValueOrDefault("pass", ""));
                    }
                }
            }
            catch
            {
                // 무시
            }
        }

        private void SaveCredentials()
        {
            try
            {
                // CreateDirectory does nothing when the folder already exists; any write failure
                // is swallowed, so the connect attempt still goes ahead.
                Directory.CreateDirectory(ConfigDir);
                var data = new Dictionary<string, string>
                {
                    ["user"] = _userBox.Text,
                    ["pass"] = ProtectPassword(_passBox.Text),
                    
                };
                File.WriteAllText(ConfigFile, JsonSerializer.Serialize(data));
            }
            catch
            {
                // 무시
            }
        }

        // 비밀번호는 현재 Windows 사용자 계정의 DPAPI로 보호하여 저장
        private static string ProtectPassword(string value)
        {
            // An empty password is stored as an empty string rather than as an encrypted blob, and
            // UnprotectPassword maps it back to "".
            if (string.IsNullOrEmpty(value))
                return "";
            // CurrentUser scope means only the same Windows user profile can decrypt the blob; no
            // extra entropy is passed, and Base64 keeps the bytes JSON-safe.
            var bytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(bytes);
        }

        // 이전 형식(평문)으로 저장된 값은 그대로 사용
        private static string UnprotectPassword(string value)
        {
            if (string.IsNullOrEmpty(value))
                return "";
            // If the value is not Base64 (FormatException) or DPAPI rejects it
            // (CryptographicException), the stored text itself is returned; for example, a saved
            // "p@ss" fails Base64 decoding and comes back unchanged.
            try
            {
                var bytes = ProtectedData.Unprotect(Convert.FromBase64String(value), null, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(bytes);
            }
            catch (Exception e) when (e is FormatException or CryptographicException)
            {
                return value;
            }
        }

        private async Task ConnectAsync()
        {
            // Whitespace-only input is rejected before any button or label state changes.
            if (string.IsNullOrWhiteSpace(_userBox.Text) ||
                string.IsNullOrWhiteSpace(_passBox.Text))
            {
                MessageBox.Show("아이디와 비밀번호를 입력하세요.", VpnNameL2tp, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            _connectBtn.Enabled = false;
            _statusLabel.Text = "상태: 연결 중...";
            _statusLabel.ForeColor = Color.DarkOrange;

            // Credentials are saved before dialing, so they are kept even when the dial fails.
            SaveCredentials();

            // The entry name gets plain quotes, while user and password go through QuoteArgument
            // so embedded quotes or spaces stay inside one argument each.
            var (exitCode, output) = await RunRasdialAsync($"\"{CurrentVpnName}\" {QuoteArgument(_userBox.Text)} {QuoteArgument(_passBox.Text)}");
            // The button is re-enabled whatever the exit code was.
            _connectBtn.Enabled = true;

            if (exitCode != 0)
            {
                MessageBox.Show(
                    $"연결에 실패했습니다.\n\n{output}",
                    VpnNameL2tp,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }

            // Re-reading status after each attempt updates the label and, on success, shows the
            // tray balloon and hides the window.
            await RefreshStatusAsync();
        }

        // 인자 안의 따옴표/역슬래시를 이스케이프하여 하나의 인자로 전달
        private static string QuoteArgument(string value)
        {
            // Follows Windows command-line parsing: backslashes right before a quote are doubled
            // and the quote is escaped, so a\"b becomes a\\\"b, which parses back to a\"b.
            var escaped = Regex.Replace(value, @"(\\*)""", @"$1$1\""");
            // Trailing backslashes are doubled so they don't escape the closing quote: ab\ becomes
            // "ab\\", which parses as ab\.
            escaped = Regex.Replace(escaped, @"(\\+)$", "$1$1");
            return "\"" + escaped + "\"";
        }

        private void Disconnect()
        {
            // Both tasks are discarded without awaiting, so their exit codes and output are
            // ignored.
            _ = RunRasdialAsync($"\"{VpnNameL2tp}\" /DISCONNECT");
            _ = RunRasdialAsync($"\"{VpnNamePptp}\" /DISCONNECT");
        }

        /// <summary>
        /// Runs rasdial hidden and returns its exit code and full standard output.
        /// </summary>
        private async Task<(int exitCode, string output)> RunRasdialAsync(string arguments)
        {
            var psi = new System.Diagnostics.ProcessStartInfo
            {
                FileName = "rasdial.exe",
                Arguments = arguments,
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                StandardOutputEncoding = System.Text.Encoding.GetEncoding(949)
            };

            using var proc = System.Diagnostics.Process.Start(psi)!;
            // Standard output is read to the end before waiting for exit, so a full pipe buffer
            // cannot stall the child process.
            var output = await proc.StandardOutput.ReadToEndAsync();
            await proc.WaitForExitAsync();

            return (proc.ExitCode, output);
        }

        private async Task RefreshStatusAsync()
        {
            // With no arguments, rasdial lists active connections; the entry counts as connected
            // if its name appears anywhere in that text, ignoring case.
            var (_, output) = await RunRasdialAsync("");
            bool isConnected = output.Contains(CurrentVpnName,
                System.StringComparison.OrdinalIgnoreCase);

            if (isConnected)
            {
                _statusLabel.Text = "상태: 사용중";
                _statusLabel.ForeColor = Color.SeaGreen;
                _trayIcon.Text = "nenevpn - 연결됨";
            }
            else
            {
                _statusLabel.Text = "상태: 연결 안됨";
                _statusLabel.ForeColor = Color.Firebrick;
                _trayIcon.Text = "nenevpn - 연결 안됨";
            }

            // Acts only on a transition into connected: the states false, true, true give one
            // balloon and one hide.
            if (isConnected && !_wasConnected)
            {
                _trayIcon.ShowBalloonTip(2000, VpnNameL2tp,
                    "VPN에 연결되었습니다.",
                    ToolTipIcon.Info);
                Hide();
            }
            _wasConnected = isConnected;

            // The lookup runs on every refresh; any failure, network or otherwise, shows the
            // "unavailable" text.
            try
            {
                var ip = await _http.GetStringAsync(IpLookupUrl);
                _ipLabel.Text = "현재 IP: " + ip.Trim();
            }
            catch
            {
                _ipLabel.Text = "현재 IP: 확인 불가";
            }
        }
    }
}
