/*
 * Each test gets a fresh form, built only after the constructor has pointed the panel at a browser
 * script, a per-test log file, a base address and owner credentials through environment variables.
 * Dispose closes the form and deletes the log. Private fields are read by name through reflection.
 * Buttons are found by their caption in the flattened control tree and then clicked. Open counts
 * the log's lines before a click and polls until a new line arrives, which ties each click to
 * exactly one recorded URL.
 */
using System.Diagnostics;
using System.Reflection;
using Microsoft.Web.WebView2.WinForms;

namespace MelnoVik.Tests;

/// <summary>
/// Drives the real panel form as Program starts it, clicking its buttons and reading its labels.
/// Pages it opens reach the stand-in browser (stubs/browser), which records each URL.
/// </summary>
public sealed class PanelTests : IDisposable
{
    /// <summary>
    /// Kept without a trailing slash so expected URLs read as Base plus a path, while the
    /// constructor adds the slash for the panel's base address.
    /// </summary>
    private const string Base = "http://127.0.0.1:8080";
    /// <summary>
    /// Stored as an ARGB integer because System.Drawing.Color equality also compares colour names,
    /// so two colours with the same channels may compare unequal.
    /// </summary>
    private static readonly int ErrorColour = Color.FromArgb(175, 45, 45).ToArgb();
    /// <summary>
    /// GetTempFileName creates the file empty, so the first read returns zero lines; xUnit builds a
    /// new instance per test, so no log is shared between tests.
    /// </summary>
    private readonly string _browserLog = Path.GetTempFileName();
    private readonly WatchPartyPanelForm _form;

    public PanelTests()
    {
        var root = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
        // Walks up from the test output folder until some ancestor holds stubs/browser, so the
        // tests run from any build output depth.
        while (!File.Exists(Path.Combine(root.FullName, "stubs", "browser")))
        {
            root = root.Parent;
        }
        // These variables are set before the form is constructed, so the panel sees them from the
        // start.
        Environment.SetEnvironmentVariable("BROWSER", Path.Combine(root.FullName, "stubs", "browser"));
        Environment.SetEnvironmentVariable("STUB_BROWSER_LOG", _browserLog);
        // The trailing slash here yields addresses such as Base + "/telewatch/" in the expected
        // values.
        Environment.SetEnvironmentVariable("FRENZY_WATCH_BASE_URL", Base + "/");
        Environment.SetEnvironmentVariable("FRENZY_OWNER_USER", "owner@watch.test");
        Environment.SetEnvironmentVariable("FRENZY_OWNER_PASS", "S3cret pass");
        _form = new WatchPartyPanelForm();
        _form.Show();
        // Pumps pending window messages so layout has run before any test reads sizes or
        // positions.
        Application.DoEvents();
    }

    public void Dispose()
    {
        _form.Dispose();
        File.Delete(_browserLog);
    }

    [Fact]
    public void Start_ShowsUserModeWithEveryCardButtonAndBoxInPlace()
    {
        Assert.Equal("MelnoViks Watch Party Desktop Panel", _form.Text);
        Assert.Equal("User mode active. Open or join watch parties.", Status.Text);
        Assert.Equal("Role: USER", Field<Label>("_roleLabel").Text);
        Assert.Equal("Owner login required to unlock in-panel live admin controls.", Field<FlowLayoutPanel>("_adminActions").Controls.Cast<Control>().Single().Text);
        Assert.Equal("owner@watch.test", Field<TextBox>("_ownerUser").Text);
        Assert.Equal(string.Empty, Field<TextBox>("_ownerPass").Text);
        Assert.False(Tabs.Visible);
        Assert.Empty(Tabs.TabPages);

        Assert.True(All(_form).OfType<SplitContainer>().Single().SplitterDistance >= 310);
        foreach (var heading in new[] { "Watch Party", "Owner / Admin Login", "Admin Quick Actions" })
        {
            var card = All(_form).OfType<Label>().Single(l => l.Text == heading).Parent;
            Assert.True(card.Width >= 1180, $"{heading} card is {card.Width} px wide");
            foreach (var control in All(card).Where(c => c is Button || c is TextBox))
            {
                // Going through screen coordinates maps a control nested at any depth into the
                // card's client space, so one containment check covers it.
                var bounds = card.RectangleToClient(control.RectangleToScreen(control.ClientRectangle));
                Assert.True(card.ClientRectangle.Contains(bounds), $"{control.Text} lies outside its card at {bounds}");
            }
        }
    }

    [Fact]
    public void SiteLinks_OpenTheirPages()
    {
        Assert.Equal($"{Base}/telewatch/", Open("Open Watch Party"));
        Assert.Equal($"{Base}/", Open("Open Website"));
        Assert.Equal($"{Base}/melnovik-updates/", Open("Open Downloads"));
        Assert.Equal("https://discord.gg/example-invite", Open("Open Discord"));
    }

    [Fact]
    public void RoomCode_KeepsTwelveUppercaseLettersOrDigits_AndJoinRoomOpensThatRoom()
    {
        var box = Field<TextBox>("_roomCode");
        // Dashes are dropped, letters upper-cased and the result cut to twelve: "ABCDEFGHIJKLMN"
        // becomes "ABCDEFGHIJKL".
        box.Text = "abcdef-ghijkl-mn";
        Assert.Equal("ABCDEFGHIJKL", box.Text);
        // Spaces and the dash are removed: " ab-12 c " leaves "AB12C".
        box.Text = " ab-12 c ";
        Assert.Equal("AB12C", box.Text);

        Assert.Equal($"{Base}/telewatch/?room=AB12C", Open("Join Room"));
        Assert.Equal("Opening room AB12C.", Status.Text);
    }

    [Fact]
    public void JoinRoom_WithNoLetterOrDigit_ShowsErrorAndOpensNothing()
    {
        Field<TextBox>("_roomCode").Text = "--";
        Click("Join Room");
        // Gives any launched browser process time to write the log, so the empty log shows that
        // nothing was opened.
        Thread.Sleep(1000);

        Assert.Equal("Enter a room code first.", Status.Text);
        Assert.Equal(ErrorColour, Status.ForeColor.ToArgb());
        Assert.Empty(File.ReadAllLines(_browserLog));
    }

    [Fact]
    public void OwnerSignIn_TrimsEmailAndIgnoresItsCase_AndBuildsFiveTabsFillingTheLowerPane()
    {
        // Leading and trailing spaces plus mixed case in the email must still match the configured
        // owner.
        SignIn("  OWNER@Watch.TEST ", "S3cret pass");

        var role = Field<Label>("_roleLabel");
        Assert.Equal("Role: OWNER", role.Text);
        Assert.Equal(Color.FromArgb(20, 115, 60).ToArgb(), role.ForeColor.ToArgb());
        Assert.Equal("Owner login successful. Loading live admin panel...", Status.Text);
        Assert.Equal(new[] { "Open Main Event", "Open Rooms", "Open Updates", "Refresh In-Panel Tabs" },
            Field<FlowLayoutPanel>("_adminActions").Controls.Cast<Control>().Select(c => c.Text));
        Assert.True(Tabs.Visible);
        // Equal bounds show the tab control fills its container's whole client area.
        Assert.Equal(Tabs.Parent.ClientRectangle, Tabs.Bounds);
        Assert.Equal(new[]
            {
                ("Main Event", $"{Base}/telewatch/?admin=1"),
                ("Rooms + Live", $"{Base}/telewatch/"),
                ("Room Chat", $"{Base}/telewatch/#chat"),
                ("Admin Panel", $"{Base}/telewatch/admin/"),
                ("Updates", $"{Base}/melnovik-updates/")
            },
            Tabs.TabPages.Cast<TabPage>().Select(t => (t.Text, All(t).OfType<WebView2>().Single().Source.ToString())));
    }

    [Fact]
    public void OwnerSignIn_WithPasswordInOtherCase_FailsAndClosesTheTabs()
    {
        // The first sign-in succeeds and builds the tabs, so the failing second one shows that
        // failure also tears them down.
        SignIn("owner@watch.test", "S3cret pass");
        SignIn("owner@watch.test", "s3cret pass");

        Assert.Equal("Owner login failed.", Status.Text);
        Assert.Equal(ErrorColour, Status.ForeColor.ToArgb());
        Assert.Equal("Role: USER", Field<Label>("_roleLabel").Text);
        Assert.False(Tabs.Visible);
        Assert.Empty(Tabs.TabPages);
    }

    [Fact]
    public void AdminQuickActions_OpenTheirPages()
    {
        SignIn("owner@watch.test", "S3cret pass");

        Assert.Equal($"{Base}/telewatch/?admin=1", Open("Open Main Event"));
        Assert.Equal($"{Base}/telewatch/", Open("Open Rooms"));
        Assert.Equal($"{Base}/melnovik-updates/", Open("Open Updates"));
    }

    [Fact]
    public void RefreshInPanelTabs_BuildsThemAgain_AndATabWhoseBrowserFailsOffersItsOwnPage()
    {
        SignIn("owner@watch.test", "S3cret pass");
        var oldTab = Tabs.TabPages[0];
        // A port out of range makes the tab's address invalid, so its browser cannot navigate.
        const string badBase = "http://127.0.0.1:99999";
        Environment.SetEnvironmentVariable("FRENZY_WATCH_BASE_URL", badBase);
        Click("Refresh In-Panel Tabs");

        Assert.Equal(5, Tabs.TabPages.Count);
        Assert.DoesNotContain(oldTab, Tabs.TabPages.Cast<TabPage>());
        Assert.True(oldTab.IsDisposed);
        var chat = Tabs.TabPages[2];
        var fallback = All(chat).OfType<FlowLayoutPanel>().Single().Controls.Cast<Control>().Select(c => c.Text);
        // The expected reason is whatever message Uri gives for the same string, so the test does
        // not depend on runtime-specific wording.
        var reason = Record.Exception(() => new Uri($"{badBase}/telewatch/#chat")).Message;
        Assert.Equal(new[] { "Embedded live panel failed to load. WebView2 runtime may be missing.", reason, "Open In Browser" }, fallback);
        // Every rebuilt tab fails the same way and offers its own button, so Open searches only
        // inside the chat tab to find exactly one.
        Tabs.SelectedTab = chat;
        Assert.Equal($"{badBase}/telewatch/#chat", Open("Open In Browser", chat));
    }

    [Fact]
    public void SignOut_EmptiesThePasswordKeepsTheEmailAndClosesTheTabs()
    {
        SignIn("owner@watch.test", "S3cret pass");
        var tab = Tabs.TabPages[0];
        Click("Sign Out");

        Assert.Equal(string.Empty, Field<TextBox>("_ownerPass").Text);
        Assert.Equal("owner@watch.test", Field<TextBox>("_ownerUser").Text);
        Assert.Equal("Role: USER", Field<Label>("_roleLabel").Text);
        Assert.False(Tabs.Visible);
        Assert.Empty(Tabs.TabPages);
        Assert.True(tab.IsDisposed);
        Assert.Equal("Owner login required to unlock in-panel live admin controls.", Field<FlowLayoutPanel>("_adminActions").Controls.Cast<Control>().Single().Text);
        Assert.Equal("Signed out.", Status.Text);
    }

    [Fact]
    public void OpeningAPage_WithNoOpener_ShowsTheFailureAndTheWindowGoesOn()
    {
        var path = Environment.GetEnvironmentVariable("PATH");
        // With PATH pointing nowhere, the browser cannot be launched, which drives the panel's
        // failure path.
        Environment.SetEnvironmentVariable("PATH", "/nonexistent");
        try
        {
            Click("Open Website");
        }
        finally
        {
            // Restored in finally so the later Open in this test, and later tests, can launch the
            // browser again.
            Environment.SetEnvironmentVariable("PATH", path);
        }

        Assert.StartsWith("Failed to open URL: ", Status.Text);
        Assert.Equal(ErrorColour, Status.ForeColor.ToArgb());
        Assert.Equal($"{Base}/", Open("Open Website"));
    }

    private Label Status => Field<Label>("_status");

    private TabControl Tabs => Field<TabControl>("_adminTabs");

    /// <summary>
    /// GetField returns null for an unknown name, so a misspelt field surfaces as a
    /// NullReferenceException rather than a clear message.
    /// </summary>
    private T Field<T>(string name) =>
        (T)typeof(WatchPartyPanelForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_form);

    /// <summary>
    /// Yields each descendant before its own children (depth-first pre-order) and leaves out the
    /// root itself.
    /// </summary>
    private static IEnumerable<Control> All(Control root) =>
        root.Controls.Cast<Control>().SelectMany(c => All(c).Prepend(c));

    private void Click(string button, Control root = null)
    {
        // Single throws when no button or several buttons carry the caption, so captions must be
        // unique under the given root.
        All(root ?? _form).OfType<Button>().Single(b => b.Text == button).PerformClick();
        // Lets handlers that post further work finish before the caller inspects the form.
        Application.DoEvents();
    }

    private void SignIn(string user, string pass)
    {
        Field<TextBox>("_ownerUser").Text = user;
        Field<TextBox>("_ownerPass").Text = pass;
        Click("Owner Sign In");
    }

    /// <summary>Clicks the button and returns the URL the stand-in browser then receives.</summary>
    private string Open(string button, Control root = null)
    {
        // The line count before the click marks where the new URL will appear.
        var before = File.ReadAllLines(_browserLog).Length;
        Click(button, root);
        var watch = Stopwatch.StartNew();
        string[] lines;
        // The browser runs as a separate process and appends asynchronously, so the log is polled
        // every 50 ms for up to ten seconds.
        while ((lines = File.ReadAllLines(_browserLog)).Length <= before && watch.ElapsedMilliseconds < 10000)
        {
            Thread.Sleep(50);
        }
        Assert.True(lines.Length > before, $"nothing opened; status: {Status.Text}");
        // The first line past the old count is the URL this click produced.
        return lines[before];
    }
}
