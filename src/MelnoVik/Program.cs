/*
 * A Windows Forms panel that opens watch-party pages of a configured site in the browser and,
 * after an owner sign-in checked against configured credentials, embeds admin pages in tabs. Main
 * starts the form. AppConfig reads the base URL and owner credentials from environment variables,
 * with built-in defaults. Sign-in and sign-out both go through SetRole, which rebuilds the
 * quick-action buttons and drops the tabs when the role is lost, while EnsureAdminTabsAsync builds
 * the tabs one page at a time. The shared fields _isOwner and _tabsBuild let a build that is still
 * awaiting notice a sign-out or a newer build, and stop.
 */
using System.Diagnostics;

namespace MelnoVik;

internal static class Program
{
    /// <summary>
    /// Windows Forms needs a single-threaded apartment on the UI thread for COM-based features such
    /// as the clipboard and drag and drop.
    /// </summary>
    [STAThread]
    private static void Main()
    {
        ApplicationConfiguration.Initialize();
        // Run pumps messages and blocks until this form closes, after which Main returns.
        Application.Run(new WatchPartyPanelForm());
    }
}

/// <summary>
/// Each property reads its environment variable on every access, so nothing is cached; a missing
/// variable falls back to the literal default.
/// </summary>
internal static class AppConfig
{
    /// <summary>
    /// TrimEnd removes every trailing slash, so a value ending in "//" loses both, and paths
    /// appended with a leading "/" get exactly one slash at the join.
    /// </summary>
    public static string BaseUrl =>
        (Environment.GetEnvironmentVariable("FRENZY_WATCH_BASE_URL") ?? "https://watchparty.example").TrimEnd('/');

    public static string OwnerUser =>
        Environment.GetEnvironmentVariable("FRENZY_OWNER_USER") ?? "owner@watchparty.example";

    public static string OwnerPass =>
        Environment.GetEnvironmentVariable("FRENZY_OWNER_PASS") ?? "<owner-password>";
}

internal sealed class WatchPartyPanelForm : Form
{
    /// <summary>
    /// True only between a successful sign-in and the next sign-out or failed sign-in;
    /// EnsureAdminTabsAsync rechecks it after each await.
    /// </summary>
    private bool _isOwner;
    /// <summary>
    /// Raised once per tab build; a running build compares its own number with this to learn
    /// whether a newer one has started.
    /// </summary>
    private int _tabsBuild;

    private readonly TextBox _roomCode = new()
    {
        Width = 220,
        PlaceholderText = "Room code"
    };

    private readonly TextBox _ownerUser = new()
    {
        Width = 260
    };

    private readonly TextBox _ownerPass = new()
    {
        Width = 260,
        UseSystemPasswordChar = true
    };

    private readonly Label _status = new()
    {
        AutoSize = true,
        ForeColor = Color.FromArgb(80, 90, 110),
        Margin = new Padding(0, 8, 0, 0)
    };

    private readonly Label _roleLabel = new()
    {
        AutoSize = true,
        ForeColor = Color.FromArgb(30, 40, 60),
        Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
        Margin = new Padding(0, 10, 0, 0)
    };

    /// <summary>
    /// Holds either the locked-notice label or the owner buttons; SetRole clears and refills it on
    /// every call.
    /// </summary>
    private readonly FlowLayoutPanel _adminActions = new()
    {
        Dock = DockStyle.Top,
        AutoSize = true,
        AutoSizeMode = AutoSizeMode.GrowAndShrink,
        FlowDirection = FlowDirection.LeftToRight,
        WrapContents = true,
        Margin = new Padding(0)
    };

    /// <summary>
    /// Hidden until an owner build starts; its pages hold the embedded browsers and are disposed
    /// whenever they are cleared.
    /// </summary>
    private readonly TabControl _adminTabs = new()
    {
        Dock = DockStyle.Fill,
        Visible = false
    };

    public WatchPartyPanelForm()
    {
        Text = "MelnoViks Watch Party Desktop Panel";
        StartPosition = FormStartPosition.CenterScreen;
        Size = new Size(1280, 860);
        MinimumSize = new Size(980, 700);
        BackColor = Color.FromArgb(241, 246, 255);

        var top = BuildTopPanel();
        // Panel1 is fixed, so resizing the window only grows or shrinks the tab area below the
        // controls.
        var split = new SplitContainer
        {
            Dock = DockStyle.Fill,
            Orientation = Orientation.Horizontal,
            FixedPanel = FixedPanel.Panel1,
            IsSplitterFixed = false,
            SplitterDistance = 310,
            BackColor = BackColor,
            Panel1MinSize = 280,
            Panel2MinSize = 260
        };
        split.Panel1.Controls.Add(top);
        split.Panel2.Controls.Add(_adminTabs);
        Controls.Add(split);
        // Set again once the container has its real size; in the initializer it is clamped.
        split.SplitterDistance = 310;

        // Only the email is prefilled from configuration; the password box starts empty.
        _ownerUser.Text = AppConfig.OwnerUser;
        // Starting in user mode also fills the quick-action card with the locked notice.
        SetRole(false);
        SetStatus("User mode active. Open or join watch parties.");
    }

    /// <summary>
    /// Stacks the title, subtitle, three cards and the status label top-down inside a scrolling
    /// panel, so the cards stay reachable when Panel1 is shorter than the stack.
    /// </summary>
    private Control BuildTopPanel()
    {
        var root = new Panel
        {
            Dock = DockStyle.Fill,
            AutoScroll = true,
            BackColor = BackColor
        };

        var stack = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            Padding = new Padding(20),
            Margin = new Padding(0)
        };

        var title = new Label
        {
            Text = "Watch Party Control Panel",
            AutoSize = true,
            Font = new Font("Segoe UI", 21f, FontStyle.Bold),
            ForeColor = Color.FromArgb(20, 36, 60),
            Margin = new Padding(0)
        };

        var subtitle = new Label
        {
            Text = "Admins can run major nights directly inside this panel.",
            AutoSize = true,
            Font = new Font("Segoe UI", 10.5f, FontStyle.Regular),
            ForeColor = Color.FromArgb(70, 88, 120),
            Margin = new Padding(0, 8, 0, 8)
        };

        stack.Controls.Add(title);
        stack.Controls.Add(subtitle);
        stack.Controls.Add(BuildCard("Watch Party", BuildWatchActions(), 1180));
        stack.Controls.Add(BuildCard("Owner / Admin Login", BuildOwnerLogin(), 1180));
        stack.Controls.Add(BuildCard("Admin Quick Actions", _adminActions, 1180));
        stack.Controls.Add(_status);

        root.Controls.Add(stack);
        return root;
    }

    private Control BuildWatchActions()
    {
        var root = VerticalWrap();

        var actions = FlowPanel();
        actions.Controls.Add(ActionButton("Open Watch Party", (_, _) => OpenUrl($"{AppConfig.BaseUrl}/telewatch/")));
        actions.Controls.Add(ActionButton("Open Website", (_, _) => OpenUrl($"{AppConfig.BaseUrl}/")));
        actions.Controls.Add(ActionButton("Open Downloads", (_, _) => OpenUrl($"{AppConfig.BaseUrl}/melnovik-updates/")));
        actions.Controls.Add(ActionButton("Open Discord", (_, _) => OpenUrl("https://discord.gg/example-invite")));

        var roomRow = FlowPanel();
        roomRow.Margin = new Padding(0, 10, 0, 0);
        // Keeps the box normalized as the user types or pastes, so it never shows more than 12
        // uppercase letters and digits.
        _roomCode.TextChanged += (_, _) =>
        {
            var normalized = NormalizeRoomCode(_roomCode.Text);
            // Assigning Text raises TextChanged again, but the second pass finds the text already
            // normalized and stops; the caret is moved to the end because the assignment resets
            // it.
            if (_roomCode.Text != normalized)
            {
                _roomCode.Text = normalized;
                _roomCode.SelectionStart = _roomCode.Text.Length;
            }
        };

        roomRow.Controls.Add(new Label
        {
            Text = "Room Code:",
            AutoSize = true,
            Margin = new Padding(0, 9, 8, 0),
            ForeColor = Color.FromArgb(50, 68, 94)
        });
        roomRow.Controls.Add(_roomCode);
        roomRow.Controls.Add(ActionButton("Join Room", (_, _) =>
        {
            // Input with no letters or digits, such as "--", normalizes to empty and is rejected
            // here.
            var code = NormalizeRoomCode(_roomCode.Text);
            if (string.IsNullOrWhiteSpace(code))
            {
                SetStatus("Enter a room code first.", true);
                return;
            }
            // EscapeDataString leaves ASCII letters and digits unchanged, so it only alters
            // non-ASCII letters that IsLetterOrDigit keeps.
            OpenUrl($"{AppConfig.BaseUrl}/telewatch/?room={Uri.EscapeDataString(code)}");
            SetStatus($"Opening room {code}.");
        }));

        root.Controls.Add(actions);
        root.Controls.Add(roomRow);
        return root;
    }

    private Control BuildOwnerLogin()
    {
        var root = VerticalWrap();

        var inputRow = FlowPanel();
        inputRow.Controls.Add(new Label
        {
            Text = "Email",
            AutoSize = true,
            Margin = new Padding(0, 9, 8, 0),
            ForeColor = Color.FromArgb(50, 68, 94)
        });
        inputRow.Controls.Add(_ownerUser);
        inputRow.Controls.Add(new Label
        {
            Text = "Password",
            AutoSize = true,
            Margin = new Padding(10, 9, 8, 0),
            ForeColor = Color.FromArgb(50, 68, 94)
        });
        inputRow.Controls.Add(_ownerPass);

        var authButtons = FlowPanel();
        var signInButton = ActionButton("Owner Sign In", async (_, _) =>
        {
            var user = (_ownerUser.Text ?? string.Empty).Trim();
            var pass = _ownerPass.Text ?? string.Empty;
            // The email is trimmed and matched ignoring case; the password is matched exactly,
            // with no trimming.
            var ok = string.Equals(user, AppConfig.OwnerUser, StringComparison.OrdinalIgnoreCase) &&
                     string.Equals(pass, AppConfig.OwnerPass, StringComparison.Ordinal);

            // A failed attempt also drops an existing owner role, which closes any open tabs.
            if (!ok)
            {
                SetRole(false);
                SetStatus("Owner login failed.", true);
                return;
            }

            SetRole(true);
            SetStatus("Owner login successful. Loading live admin panel...");
            // The lambda runs as an async void EventHandler, so the click returns at this await
            // and each tab appears once its page has been set up.
            await EnsureAdminTabsAsync();
        });
        // Sign-out clears the password but keeps the email for the next attempt.
        var signOutButton = ActionButton("Sign Out", (_, _) =>
        {
            _ownerPass.Text = string.Empty;
            SetRole(false);
            SetStatus("Signed out.");
        });

        authButtons.Controls.Add(signInButton);
        authButtons.Controls.Add(signOutButton);

        root.Controls.Add(inputRow);
        root.Controls.Add(authButtons);
        root.Controls.Add(_roleLabel);
        return root;
    }

    /// <summary>
    /// Stores the role and updates the role label. It then rebuilds the quick actions: a locked
    /// notice for users, browser-opening buttons for the owner. Losing the role also hides and
    /// disposes the tabs.
    /// </summary>
    private void SetRole(bool owner)
    {
        _isOwner = owner;
        _roleLabel.Text = owner ? "Role: OWNER" : "Role: USER";
        _roleLabel.ForeColor = owner ? Color.FromArgb(20, 115, 60) : Color.FromArgb(30, 40, 60);

        _adminActions.Controls.Clear();
        if (!_isOwner)
        {
            _adminTabs.Visible = false;
            // Clearing the pages lets the next sign-in build fresh tabs instead of reusing the old
            // ones. Each is disposed first, which releases its browser.
            _adminTabs.TabPages.Cast<TabPage>().ToList().ForEach(page => page.Dispose());
            _adminTabs.TabPages.Clear();
            _adminActions.Controls.Add(new Label
            {
                Text = "Owner login required to unlock in-panel live admin controls.",
                AutoSize = true,
                ForeColor = Color.FromArgb(95, 112, 138),
                Margin = new Padding(0, 4, 0, 0)
            });
            return;
        }

        _adminActions.Controls.Add(ActionButton("Open Main Event", (_, _) => OpenUrl($"{AppConfig.BaseUrl}/telewatch/?admin=1")));
        _adminActions.Controls.Add(ActionButton("Open Rooms", (_, _) => OpenUrl($"{AppConfig.BaseUrl}/telewatch/")));
        _adminActions.Controls.Add(ActionButton("Open Updates", (_, _) => OpenUrl($"{AppConfig.BaseUrl}/melnovik-updates/")));
        // Refresh forces a new build even when tabs exist, which makes any build still running
        // stale.
        _adminActions.Controls.Add(ActionButton("Refresh In-Panel Tabs", async (_, _) => await EnsureAdminTabsAsync(forceRebuild: true)));
    }

    /// <summary>
    /// Builds one tab per target in order, awaiting browser start-up for each. It does nothing for
    /// non-owners and only reshows existing tabs unless forceRebuild is set.
    /// </summary>
    private async Task EnsureAdminTabsAsync(bool forceRebuild = false)
    {
        if (!_isOwner)
        {
            return;
        }

        // Example: a second sign-in while pages already exist finds a count above zero and just
        // shows them again.
        if (!forceRebuild && _adminTabs.TabPages.Count > 0)
        {
            _adminTabs.Visible = true;
            return;
        }

        // Same teardown as on sign-out, needed here when a forced refresh replaces live pages.
        _adminTabs.TabPages.Cast<TabPage>().ToList().ForEach(page => page.Dispose());
        _adminTabs.TabPages.Clear();
        // A newer build or a lost owner role makes this one stale; it then stops adding tabs.
        var build = ++_tabsBuild;
        _adminTabs.Visible = true;

        var targets = new[]
        {
            ("Main Event", $"{AppConfig.BaseUrl}/telewatch/?admin=1"),
            ("Rooms + Live", $"{AppConfig.BaseUrl}/telewatch/"),
            ("Room Chat", $"{AppConfig.BaseUrl}/telewatch/#chat"),
            ("Admin Panel", $"{AppConfig.BaseUrl}/telewatch/admin/"),
            ("Updates", $"{AppConfig.BaseUrl}/melnovik-updates/")
        };

        foreach (var (tabName, url) in targets)
        {
            var tab = new TabPage(tabName);
            var container = new Panel
            {
                Dock = DockStyle.Fill
            };
            tab.Controls.Add(container);

            // The try covers control creation, runtime start-up and navigation; any failure adds a
            // fallback view with the error text to the same container.
            try
            {
                var web = new Microsoft.Web.WebView2.WinForms.WebView2
                {
                    Dock = DockStyle.Fill
                };
                container.Controls.Add(web);

                // Awaiting hands control back to the UI loop, so a sign-out or refresh can run
                // before the loop continues.
                await web.EnsureCoreWebView2Async();
                web.CoreWebView2.Settings.IsStatusBarEnabled = false;
                // The Source is set after the core exists, so the status-bar setting is in place
                // before navigation starts.
                web.Source = new Uri(url);
            }
            catch (Exception ex)
            {
                var fallback = new FlowLayoutPanel
                {
                    Dock = DockStyle.Fill,
                    FlowDirection = FlowDirection.TopDown,
                    WrapContents = false,
                    Padding = new Padding(18)
                };
                fallback.Controls.Add(new Label
                {
                    AutoSize = true,
                    Text = "Embedded live panel failed to load. WebView2 runtime may be missing.",
                    ForeColor = Color.FromArgb(150, 35, 35),
                    Font = new Font("Segoe UI", 10.2f, FontStyle.Bold)
                });
                fallback.Controls.Add(new Label
                {
                    AutoSize = true,
                    Text = ex.Message,
                    ForeColor = Color.FromArgb(80, 90, 110),
                    MaximumSize = new Size(1000, 0)
                });
                // Each foreach iteration has its own url, so every fallback button opens its own
                // tab's page.
                fallback.Controls.Add(ActionButton("Open In Browser", (_, _) => OpenUrl(url)));
                container.Controls.Add(fallback);
            }

            // Example: build 3 is awaiting its second tab when Refresh starts build 4; build 3
            // then sees 3 != 4, disposes its tab and skips the rest of the list. A sign-out has
            // the same effect through _isOwner.
            if (!_isOwner || build != _tabsBuild)
            {
                tab.Dispose();
                return;
            }

            _adminTabs.TabPages.Add(tab);
        }
    }

    /// <summary>
    /// Trims, uppercases with the invariant culture and keeps only Unicode letters and digits.
    /// Example: " ab-12 cd " becomes "AB12CD". Null or whitespace gives an empty string.
    /// </summary>
    private static string NormalizeRoomCode(string input)
    {
        if (string.IsNullOrWhiteSpace(input))
        {
            return string.Empty;
        }

        var chars = input.Trim().ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray();
        var value = new string(chars);
        // Caps the length at 12: "abcdefghijklmn" becomes "ABCDEFGHIJKL".
        return value.Length > 12 ? value[..12] : value;
    }

    /// <summary>
    /// Builds a flat, auto-sized blue button and attaches the handler; adding it to a container is
    /// left to the caller.
    /// </summary>
    private static Button ActionButton(string text, EventHandler onClick)
    {
        var button = new Button
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(12, 8, 12, 8),
            Margin = new Padding(0, 0, 8, 8),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(28, 123, 255),
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
            Text = text
        };
        button.FlatAppearance.BorderSize = 0;
        button.Click += onClick;
        return button;
    }

    /// <summary>
    /// Row container: children flow left to right and wrap. It has no Dock, so its parent places
    /// it.
    /// </summary>
    private static FlowLayoutPanel FlowPanel()
    {
        return new FlowLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = true,
            Margin = new Padding(0)
        };
    }

    /// <summary>
    /// Column container docked to the top of its parent, with no wrapping, so children stack in one
    /// column.
    /// </summary>
    private static FlowLayoutPanel VerticalWrap()
    {
        return new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            Margin = new Padding(0)
        };
    }

    /// <summary>
    /// Wraps content in a white padded panel under a bold heading. The width is also the minimum
    /// width, so GrowAndShrink can grow the card but never make it narrower.
    /// </summary>
    private static Panel BuildCard(string title, Control content, int width)
    {
        var card = new Panel
        {
            Width = width,
            MinimumSize = new Size(width, 0),
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(16),
            Margin = new Padding(0, 12, 0, 0),
            BackColor = Color.White
        };

        var heading = new Label
        {
            Text = title,
            AutoSize = true,
            Font = new Font("Segoe UI", 11.5f, FontStyle.Bold),
            ForeColor = Color.FromArgb(18, 34, 60),
            Margin = new Padding(0, 0, 0, 10)
        };

        // Docking to the top makes the content span the card's width inside the padding.
        content.Dock = DockStyle.Top;
        card.Controls.Add(content);
        card.Controls.Add(heading);
        // Index 0 is the front of the z-order. Docking is laid out from the back, so the content
        // is placed before the heading.
        card.Controls.SetChildIndex(heading, 0);
        card.Controls.SetChildIndex(content, 1);
        return card;
    }

    /// <summary>
    /// Each call replaces the previous message; isError only changes the color.
    /// </summary>
    private void SetStatus(string text, bool isError = false)
    {
        _status.Text = text;
        _status.ForeColor = isError ? Color.FromArgb(175, 45, 45) : Color.FromArgb(80, 90, 110);
    }

    private void OpenUrl(string url)
    {
        try
        {
            // UseShellExecute must be true for a URL to open in the default browser. With false,
            // Process.Start would try to run the URL as an executable and throw. Mono's shell
            // execute on Linux fails for a URL, so there it goes to xdg-open, quoted to keep '#'.
            var unix = Environment.OSVersion.Platform == PlatformID.Unix;
            Process.Start(new ProcessStartInfo
            {
                FileName = unix ? "xdg-open" : url,
                Arguments = unix ? $"\"{url}\"" : string.Empty,
                UseShellExecute = !unix
            });
        }
        catch (Exception ex)
        {
            // Failures are shown in the status line and not rethrown, so callers in click handlers
            // need no try block of their own.
            SetStatus($"Failed to open URL: {ex.Message}", true);
        }
    }
}
