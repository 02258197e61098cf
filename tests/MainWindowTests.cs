/*
 * xUnit tests that drive MainWindow on one shared STA message loop and check the text the browser
 * view shows. Each test gets a fresh random state folder, and some also lay out a second folder
 * with scripts/desktop-session.mjs and src/main.mjs. The constructor points the working directory
 * and ALTER_DESKTOP_ROOT at the stubs folder, and Dispose deletes both folders. Run builds and
 * shows a window on the loop, awaits the script once the window is shown, then clicks Quit. It
 * then waits for the window to be disposed and rethrows any failure on the test thread. Paired
 * polls until the view shows a served page and reads the address from the view's first line of
 * text.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using AlterDesktop;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

public class MainWindowTests : IDisposable
{
    // From stubs/ the window finds nodejs/node.exe, as the README starts it.
    static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));
    /// <summary>
    /// A fresh random folder for each test instance, passed to MainWindow as its state folder and
    /// deleted by Dispose.
    /// </summary>
    readonly string state = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    /// <summary>
    /// A second workspace folder, created only when a test calls Checkout.
    /// </summary>
    readonly string other = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

    public MainWindowTests()
    {
        // Both settings apply to the whole process, so setting them again here undoes a test that
        // changed ALTER_DESKTOP_ROOT before the next test's window starts.
        Environment.CurrentDirectory = Stubs;
        Environment.SetEnvironmentVariable("ALTER_DESKTOP_ROOT", Path.Combine(Stubs, "alter"));
        Directory.CreateDirectory(state);
    }

    public void Dispose()
    {
        Directory.Delete(state, true);
        if (Directory.Exists(other)) Directory.Delete(other, true);
    }

    /// <summary>
    /// The file in which the window is expected to keep the chosen workspace folder.
    /// </summary>
    string Saved => Path.Combine(state, "workspace.txt");

    /// <summary>
    /// Single throws unless the window's direct controls include exactly one WebView2.
    /// </summary>
    static WebView2 View(Form window) => window.Controls.OfType<WebView2>().Single();

    /// <summary>
    /// Searches only the first top-level menu; Single throws when no item, or more than one, has
    /// that text.
    /// </summary>
    static void Click(Form window, string item) =>
        ((ToolStripMenuItem)window.MainMenuStrip.Items[0]).DropDownItems.Cast<ToolStripItem>().Single(i => i.Text == item).PerformClick();

    static async Task Until(Func<bool> condition)
    {
        // Polls every 50 ms for up to 200 tries, about 10 seconds, and the assert fails if the
        // condition is still false.
        for (var i = 0; i < 200 && !condition(); i++) await Task.Delay(50);
        Assert.True(condition());
    }

    static async Task<Uri> Paired(Form window)
    {
        // The stub view shows the address, a blank line and then the page, so the first line is
        // the URL that was navigated to.
        await Until(() => View(window).Text.Contains("Requests answered"));
        return new Uri(View(window).Text.Split('\n')[0]);
    }

    // One message loop serves every window: Mono posts all awaits to the first UI thread.
    static readonly Control Loop = StartLoop();

    static Control StartLoop()
    {
        var started = new ManualResetEventSlim();
        Control loop = null;
        var thread = new Thread(() =>
        {
            // The handle is created on this thread, so Invoke and BeginInvoke on this control run
            // work in this thread's message loop.
            loop = new Control();
            loop.CreateControl();
            // Set before Application.Run so that StartLoop can return; work posted in the meantime
            // waits in the queue until the loop starts.
            started.Set();
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        started.Wait();
        return loop;
    }

    // Shows the window, runs the script once it is shown, then Quit.
    void Run(Func<MainWindow, Task> script)
    {
        Exception failure = null;
        var closed = new ManualResetEventSlim();
        Loop.BeginInvoke((Action)(() =>
        {
            var window = new MainWindow(state);
            // The script starts only after the window is shown, and Quit is clicked even when the
            // script throws, so a failing script still closes the window.
            window.Shown += async (s, e) =>
            {
                try { await script(window); }
                catch (Exception x) { failure = x; }
                Click(window, "Quit");
            };
            window.Disposed += (s, e) => closed.Set();
            window.Show();
        }));
        // Waits up to 60 seconds, then rethrows the script's failure with its original stack
        // trace.
        Assert.True(closed.Wait(60000), "The window did not close.");
        if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
    }

    void Checkout(string bridge)
    {
        Directory.CreateDirectory(Path.Combine(other, "scripts"));
        Directory.CreateDirectory(Path.Combine(other, "src"));
        File.WriteAllText(Path.Combine(other, "scripts", "desktop-session.mjs"), bridge);
        // Copies the stubs' main.mjs next to the given bridge, so only the bridge script differs
        // from the stubs' own folder.
        File.WriteAllText(Path.Combine(other, "src", "main.mjs"), File.ReadAllText(Path.Combine(Stubs, "alter", "src", "main.mjs")));
    }

    [Fact]
    public void FullScreenTogglesBorderlessMaximizedAndBack()
    {
        // Before the window is shown: without a window manager Mono reads back no maximized state.
        Loop.Invoke((Action)(() =>
        {
            using (var window = new MainWindow(state))
            {
                Click(window, "Full screen");
                Assert.Equal(FormBorderStyle.None, window.FormBorderStyle);
                Assert.Equal(FormWindowState.Maximized, window.WindowState);
                Click(window, "Full screen");
                Assert.Equal(FormBorderStyle.Sizable, window.FormBorderStyle);
                Assert.Equal(FormWindowState.Normal, window.WindowState);
            }
        }));
    }

    [Fact]
    public void PairsAtStartWithTheSavedFolderBeforeTheEnvironment()
    {
        Checkout(File.ReadAllText(Path.Combine(Stubs, "alter", "scripts", "desktop-session.mjs")));
        // The saved path ends in "/." and a newline, and the last assert expects the window to
        // rewrite it as the bare folder path.
        File.WriteAllText(Saved, other + "/.\n");
        Run(async window =>
        {
            var url = await Paired(window);
            Assert.Matches(@"^http://127\.0\.0\.1:\d+/#pair=\w+$", url.AbsoluteUri);
            Assert.Contains("ALTER workspace: " + other, View(window).Text);
            Assert.Equal(other, File.ReadAllText(Saved));
        });
    }

    [Fact]
    public void ABridgeLineThatIsNoPairingLinkLeavesTheViewHidden()
    {
        Checkout("console.log(JSON.stringify({ url: 'http://example.com/#pair=x' }));");
        Environment.SetEnvironmentVariable("ALTER_DESKTOP_ROOT", other);
        Run(async window =>
        {
            var status = window.Controls.OfType<Label>().Single();
            await Until(() => status.Text.Contains("did not return a pairing link"));
            Assert.False(View(window).Visible);
            Assert.False(File.Exists(Saved));
        });
    }

    [Fact]
    public void NavigationStaysOnThePairedServer() => Run(async window =>
    {
        var url = await Paired(window);
        View(window).CoreWebView2.Navigate($"http://127.0.0.1:{url.Port + 1}/");
        View(window).CoreWebView2.Navigate($"http://localhost:{url.Port}/");
        Assert.StartsWith(url.AbsoluteUri, View(window).Text);
        var path = url.GetLeftPart(UriPartial.Authority) + "/elsewhere";
        View(window).CoreWebView2.Navigate(path);
        Assert.StartsWith(path, View(window).Text);
    });

    [Fact]
    public void ReloadAsksTheServerAgain() => Run(async window =>
    {
        await Paired(window);
        // The page counts requests, and pairing made the first one, so Reload should raise the
        // count to 2.
        Assert.Contains("Requests answered: 1", View(window).Text);
        Click(window, "Reload");
        await Until(() => View(window).Text.Contains("Requests answered: 2"));
    });

    [Fact]
    public void QuitStopsTheBridge()
    {
        Uri url = null;
        Run(async window => url = await Paired(window));
        // After Quit nothing answers at the paired address, which WebClient reports as a
        // WebException.
        Assert.Throws<WebException>(() => new WebClient().DownloadString(url));
    }
}
