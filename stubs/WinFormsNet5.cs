// Stand-in for three .NET 5+ Windows Forms members that neither net48 nor Mono has:
// HighDpiMode, Application.SetHighDpiMode and TextBox.PlaceholderText. Mono's X11 backend has no
// DPI-awareness mode to set, so SetHighDpiMode changes nothing and answers false, as the real one
// does when the mode cannot be set. Mono's TextBox raises no Paint event, so the placeholder is a
// grey label inside the box, shown while the box is empty; it never touches the box's Text.
using System.Runtime.CompilerServices;

namespace System.Windows.Forms;

internal enum HighDpiMode
{
    SystemAware
}

internal static class WinFormsNet5Extensions
{
    private static readonly ConditionalWeakTable<TextBox, Label> Placeholders = new();

    extension(Application)
    {
        public static bool SetHighDpiMode(HighDpiMode highDpiMode) => false;
    }

    extension(TextBox box)
    {
        public string PlaceholderText
        {
            set
            {
                if (!Placeholders.TryGetValue(box, out var hint))
                {
                    hint = new Label { AutoSize = true, Location = new Point(1, 2), ForeColor = SystemColors.GrayText, BackColor = box.BackColor, Cursor = Cursors.IBeam };
                    hint.Click += (_, _) => box.Focus();
                    box.TextChanged += (_, _) => hint.Visible = box.TextLength == 0;
                    box.Controls.Add(hint);
                    Placeholders.Add(box, hint);
                }
                hint.Text = value;
            }
        }
    }
}
