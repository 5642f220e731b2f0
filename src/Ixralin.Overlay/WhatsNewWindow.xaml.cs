using System.Linq;
using System.Windows;

namespace Ixralin.Overlay;

/// <summary>
/// The post-update "what's new" card. Notes come in as one semicolon-separated
/// string; they're split into lines so the card stays readable instead of one
/// wall of text.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public partial class WhatsNewWindow : Window
{
    public WhatsNewWindow(string version, string notes)
    {
        InitializeComponent();
        HeaderText.Text = string.IsNullOrWhiteSpace(version) ? "what's new" : "what's new in v" + version;
        // Splits on ";" and newlines, trims, then strips leading bullet marks: "- fixed hud; *
        // faster load" gives "fixed hud" and "faster load".
        var lines = notes
            .Split(new[] { ";", "\n" }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(s => s.TrimStart('-', '*', ' '))
            .Where(s => s.Length > 0)
            .ToList();
        // Blank or bullet-only notes fall back to one line, so the list is never empty.
        if (lines.Count == 0) lines.Add("general fixes and improvements.");
        NotesList.ItemsSource = lines;
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
