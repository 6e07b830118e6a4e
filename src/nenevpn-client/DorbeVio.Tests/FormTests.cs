/*
 * Runs the nenevpn form through its window, tray menu, dialling and IP lookup. A static
 * constructor prepares the whole environment once: a temporary config home, the stubs folder on
 * PATH, a free loopback port, and a phonebook. It also starts one STA thread that drains a queue
 * of work. Each test hands its body to OnUi, which builds a fresh Form1 on that thread, runs the
 * body, closes the form and rethrows any failure on the test's own thread. Helpers reach private
 * controls by reflection and pump messages while waiting for asynchronous status changes.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;
using DorbeVio;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Every form test runs on one WinForms thread, with the config folder in a temporary folder
// and stubs/rasdial.exe on PATH, dialling a phonebook and keeping a state file of the tests' own;
// the IP lookup goes to a port on this machine, where stubs/ipecho.py listens while a test runs it.
public abstract class FormTests
{
    /// <summary>
    /// The UI thread takes actions from this queue one at a time, in order, and blocks while the
    /// queue is empty; nothing ever completes it.
    /// </summary>
    private static readonly BlockingCollection<Action> Work = new();
    /// <summary>
    /// The new Guid gives every test run a fresh folder, so config or state left by an earlier run
    /// is never read.
    /// </summary>
    protected static readonly string Home = Path.Combine(Path.GetTempPath(), "nenevpn-tests-" + Guid.NewGuid().ToString("N"));
    protected static readonly string ConfigFile = Path.Combine(Home, "nenevpn", "config.json");
    protected static readonly string State = Path.Combine(Home, "rasdial.state");
    /// <summary>
    /// This holds a double quote and backslashes. The PPTP test types this exact string and expects
    /// the nenevpn_pptp entry, which is written with it below, to be dialled.
    /// </summary>
    protected const string PptpPassword = "p\"a\\ss\\";
    protected static readonly string Stubs;
    protected static readonly int IpPort;

    /// <summary>
    /// Runs once, before any test builds a Form1, so the form sees these environment variables from
    /// its first construction.
    /// </summary>
    static FormTests()
    {
        Directory.CreateDirectory(Home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Home);
        Stubs = AppDomain.CurrentDomain.BaseDirectory;
        // Walks up from the output folder, one parent at a time, until one of them contains a
        // stubs folder.
        while (!Directory.Exists(Path.Combine(Stubs, "stubs")))
            Stubs = Path.GetDirectoryName(Stubs)!;
        Stubs = Path.Combine(Stubs, "stubs");
        Environment.SetEnvironmentVariable("PATH", Stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        // Binding port 0 lets the OS choose a free port. Stopping the listener releases it, so
        // ipecho.py can bind the same number later.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        IpPort = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        Environment.SetEnvironmentVariable("NENEVPN_IP_URL", $"http://127.0.0.1:{IpPort}/");
        Environment.SetEnvironmentVariable("RASDIAL_STATE", State);
        Environment.SetEnvironmentVariable("RASDIAL_PHONEBOOK", Path.Combine(Home, "rasphone.pbk"));
        // Writes two entries with the same user. The refused-dial test types "wrong" rather than
        // these passwords and expects error 691.
        File.WriteAllText(Path.Combine(Home, "rasphone.pbk"),
            "[nenevpn]\nUser=nene\nPassword=nene1234\n[nenevpn_pptp]\nUser=nene\nPassword=" + PptpPassword + "\n");
        var thread = new Thread(() =>
        {
            // RegisterProvider is process-wide, so code-page encodings are available before any
            // form runs.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            // With this context installed, awaited work inside the form continues on this same
            // thread.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            foreach (var work in Work.GetConsumingEnumerable())
                work();
        }) { IsBackground = true };
        // WinForms controls need a single-threaded apartment.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    /// <summary>
    /// xunit builds a new instance for every test, so each test starts with no saved config and an
    /// empty state file, meaning no active connection.
    /// </summary>
    protected FormTests()
    {
        File.Delete(ConfigFile);
        File.WriteAllText(State, "");
    }

    protected static void OnUi(Action<Form1> test)
    {
        // The exception is captured on the UI thread and rethrown here with its original stack, so
        // xunit reports the failing assertion itself.
        ExceptionDispatchInfo? error = null;
        using var done = new ManualResetEventSlim();
        Work.Add(() =>
        {
            var form = new Form1();
            try
            {
                form.Show();
                test(form);
            }
            catch (Exception e)
            {
                error = ExceptionDispatchInfo.Capture(e);
            }
            finally
            {
                // Runs even when the body throws, so the next queued test never finds a leftover
                // form.
                Close(form);
                done.Set();
            }
        });
        done.Wait();
        error?.Throw();
    }

    // Stops the form's refresh timer and tray icon, which outlive the form itself.
    protected static void Close(Form1 form)
    {
        Field<System.Windows.Forms.Timer>(form, "_timer").Dispose();
        Field<NotifyIcon>(form, "_trayIcon").Dispose();
        form.Dispose();
    }

    /// <summary>
    /// The name must match a private instance field of Form1; GetField returns null otherwise and
    /// the cast fails.
    /// </summary>
    protected static T Field<T>(Form1 form, string name) =>
        (T)typeof(Form1).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form);

    /// <summary>
    /// Searches only the form's direct children. Single throws when no control, or more than one,
    /// has this text.
    /// </summary>
    protected static T Find<T>(Form1 form, string text) where T : Control =>
        form.Controls.OfType<T>().Single(c => c.Text == text);

    protected static string Status(Form1 form) => Field<Label>(form, "_statusLabel").Text;

    protected static void AssertStatusBecomes(Form1 form, string status) =>
        Assert.True(Until(() => Status(form) == status), Status(form));

    /// <summary>
    /// Items are taken from the tray's context menu, not from the window.
    /// </summary>
    protected static ToolStripItem Menu(Form1 form, string text) =>
        Field<ContextMenuStrip>(form, "_trayMenu").Items.Cast<ToolStripItem>().Single(i => i.Text == text);

    protected static void Type(Form1 form, string user, string pass)
    {
        Field<TextBox>(form, "_userBox").Text = user;
        Field<TextBox>(form, "_passBox").Text = pass;
    }

    // Presses the button and returns the text of the message box that it brings up, closed by a queued timer.
    protected static string? PressForMessage(Form1 form, string button)
    {
        string? text = null;
        // The timer starts before the click because the message box blocks inside PerformClick.
        // Its modal loop still dispatches this tick on the same thread.
        using var closer = new System.Windows.Forms.Timer { Interval = 100 };
        closer.Tick += (_, _) =>
        {
            // Any open form other than Form1 is taken to be the message box. If none is open yet,
            // text stays null and the timer fires again.
            var box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f is not Form1);
            // Reads the box's private msgbox_text field by reflection.
            text = (string?)box?.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(box);
            box?.Close();
        };
        closer.Start();
        Find<Button>(form, button).PerformClick();
        // Returns null if no box was seen within the 15-second limit.
        Until(() => text is not null);
        return text;
    }

    // Pumps the message loop until the condition holds or 15 s pass.
    protected static bool Until(Func<bool> condition)
    {
        var end = DateTime.UtcNow.AddSeconds(15);
        while (!condition() && DateTime.UtcNow < end)
        {
            // The waiting code runs on the UI thread itself, so DoEvents is what lets timer ticks
            // and posted continuations run meanwhile.
            Application.DoEvents();
            Thread.Sleep(20);
        }
        // The condition is checked once more, so the result reflects the state at the deadline.
        return condition();
    }
}

public class StartTests : FormTests
{
    [Fact]
    public void Window_opens_with_its_fields_and_icon() => OnUi(form =>
    {
        Assert.Equal("nenevpn 고정 IP VPN 접속기", form.Text);
        Assert.NotNull(form.Icon);
        Assert.Equal(new object[] { "L2TP", "PPTP" }, form.Controls.OfType<ComboBox>().Single().Items.Cast<object>());
        Assert.Equal(2, form.Controls.OfType<TextBox>().Count());
        Find<Label>(form, "상태: 연결 안됨");
        Assert.Single(form.Controls.OfType<Label>(), l => l.Text.StartsWith("현재 IP: "));
        Find<Button>(form, "연결하기");
        Find<Button>(form, "연결끊기");
    });
}

public class VpnTests : FormTests
{
    [Fact]
    public void Connect_dials_nenevpn_and_keeps_the_id_and_protected_password() => OnUi(form =>
    {
        Type(form, "nene", "nene1234");
        Find<Button>(form, "연결하기").PerformClick();

        AssertStatusBecomes(form, "상태: 사용중");
        // The state file should then hold exactly one line, naming the entry that was dialled.
        Assert.Equal(new[] { "nenevpn" }, File.ReadAllLines(State));
        var saved = File.ReadAllText(ConfigFile);
        Assert.Contains("\"user\":\"nene\"", saved);
        // The password must not be saved in plain text, yet a second form must still recover it
        // from the config.
        Assert.DoesNotContain("nene1234", saved);
        // Built without Show, this form only loads the saved config.
        var again = new Form1();
        try
        {
            Assert.Equal("nene", Field<TextBox>(again, "_userBox").Text);
            Assert.Equal("nene1234", Field<TextBox>(again, "_passBox").Text);
        }
        finally
        {
            Close(again);
        }
    });

    [Fact]
    public void Pptp_dials_its_own_entry_with_the_password_whole() => OnUi(form =>
    {
        // Index 1 is PPTP, by the order of the combo box items checked in StartTests.
        Field<ComboBox>(form, "_protocolBox").SelectedIndex = 1;
        Type(form, "nene", PptpPassword);
        Find<Button>(form, "연결하기").PerformClick();

        AssertStatusBecomes(form, "상태: 사용중");
        Assert.Equal(new[] { "nenevpn_pptp" }, File.ReadAllLines(State));
    });

    [Fact]
    public void Disconnect_leaves_no_connection() => OnUi(form =>
    {
        Type(form, "nene", "nene1234");
        Find<Button>(form, "연결하기").PerformClick();
        AssertStatusBecomes(form, "상태: 사용중");

        Menu(form, "열기").PerformClick();
        Find<Button>(form, "연결끊기").PerformClick();
        AssertStatusBecomes(form, "상태: 연결 안됨");
        Assert.Empty(File.ReadAllText(State));
    });

    [Fact]
    public void Empty_id_or_password_warns_and_neither_saves_nor_dials() => OnUi(form =>
    {
        // A password of only a space counts as empty. No config is written and the status stays
        // unchanged.
        Type(form, "nene", " ");

        Assert.Equal("아이디와 비밀번호를 입력하세요.", PressForMessage(form, "연결하기"));
        Assert.False(File.Exists(ConfigFile));
        Assert.Equal("상태: 연결 안됨", Status(form));
    });

    [Fact]
    public void Refused_dial_shows_rasdials_output_and_stays_disconnected() => OnUi(form =>
    {
        Type(form, "nene", "wrong");

        var message = PressForMessage(form, "연결하기");
        // The message pairs the form's failure text with rasdial's own output, which holds error
        // 691.
        Assert.StartsWith("연결에 실패했습니다.", message);
        Assert.Contains("Remote Access error 691", message);
        AssertStatusBecomes(form, "상태: 연결 안됨");
        Assert.Empty(File.ReadAllText(State));
    });

    [Fact]
    public void Plain_text_password_of_the_older_config_loads_as_it_is()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile)!);
        // Writes a config with an unprotected pass field, which the form must load unchanged.
        File.WriteAllText(ConfigFile, "{\"user\":\"nene\",\"pass\":\"nene1234\"}");

        OnUi(form => Assert.Equal("nene1234", Field<TextBox>(form, "_passBox").Text));
    }
}

public class TrayTests : FormTests
{
    [Fact]
    public void Menu_connects_and_disconnects() => OnUi(form =>
    {
        Type(form, "nene", "nene1234");
        Menu(form, "연결하기").PerformClick();
        AssertStatusBecomes(form, "상태: 사용중");

        Menu(form, "연결끊기").PerformClick();
        AssertStatusBecomes(form, "상태: 연결 안됨");
        Assert.Empty(File.ReadAllText(State));
    });

    [Fact]
    public void Closing_hides_the_window_until_open_or_exit() => OnUi(form =>
    {
        // Close only hides the window; the tray's "종료" item is what disposes the form.
        form.Close();
        Assert.False(form.Visible);
        Menu(form, "열기").PerformClick();
        Assert.True(form.Visible);

        Menu(form, "종료").PerformClick();
        Assert.True(form.IsDisposed);
    });

    [Fact]
    public void Windows_shutting_down_is_not_held_up_by_hiding() => OnUi(form =>
    {
        var closing = new FormClosingEventArgs(CloseReason.WindowsShutDown, false);
        // OnFormClosing is called directly with a shutdown reason. The form must neither cancel
        // the close nor hide itself.
        typeof(Form).GetMethod("OnFormClosing", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(form, new object[] { closing });
        Assert.False(closing.Cancel);
        Assert.True(form.Visible);
    });
}

public class IpTests : FormTests
{
    [Fact]
    public void Ip_label_shows_the_lookup_answer_and_then_that_it_is_gone()
    {
        // Serves the form's lookup URL on the port chosen in the static constructor. Killing the
        // process mid-test makes the next lookup fail.
        using var server = Process.Start(new ProcessStartInfo("python3", $"\"{Stubs}/ipecho.py\" {IpPort}") { UseShellExecute = false })!;
        try
        {
            OnUi(form =>
            {
                var ip = Field<Label>(form, "_ipLabel");
                Assert.True(Until(() => ip.Text == "현재 IP: 127.0.0.1"), ip.Text);
                server.Kill();
                Assert.True(Until(() => ip.Text == "현재 IP: 확인 불가"), ip.Text);
            });
        }
        finally
        {
            // Reached when an assertion failed before the kill inside the test, so no server is
            // left running.
            if (!server.HasExited)
                server.Kill();
        }
    }
}
