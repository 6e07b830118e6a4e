using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;
using DorbeVio;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Every form test runs on one WinForms thread, with the config folder in a temporary folder.
public abstract class FormTests
{
    private static readonly BlockingCollection<Action> Work = new();
    protected static readonly string Home = Path.Combine(Path.GetTempPath(), "nenevpn-tests-" + Guid.NewGuid().ToString("N"));
    protected static readonly string ConfigFile = Path.Combine(Home, "nenevpn", "config.json");

    static FormTests()
    {
        Directory.CreateDirectory(Home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Home);
        var thread = new Thread(() =>
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            foreach (var work in Work.GetConsumingEnumerable())
                work();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    protected FormTests() => File.Delete(ConfigFile);

    protected static void OnUi(Action<Form1> test)
    {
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

    protected static T Field<T>(Form1 form, string name) =>
        (T)typeof(Form1).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form);

    protected static T Find<T>(Form1 form, string text) where T : Control =>
        form.Controls.OfType<T>().Single(c => c.Text == text);

    // Pumps the message loop until the condition holds or 15 s pass.
    protected static bool Until(Func<bool> condition)
    {
        var end = DateTime.UtcNow.AddSeconds(15);
        while (!condition() && DateTime.UtcNow < end)
        {
            Application.DoEvents();
            Thread.Sleep(20);
        }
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
