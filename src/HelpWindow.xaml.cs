namespace DorbeDor;

using System.Windows.Documents;
using DorbeDor.Help;
using DorbeDor.Localization;

// Hilfefenster mit Inhaltsverzeichnis. Inhalt: Help/help-*.md (MarkdownFlow).
// Die Texte bekommen beim Render die Theme-Farben des Fensters.
public partial class HelpWindow : Window
{
    // Modeless Fenster: eine Instanz pro offenem Hilfefenster, weiterer Aufruf
    // holt es in den Vordergrund; bleibt ein normales Fenster (kein Dialog), damit
    // man die Anwendung waehrend des Nachschlagens weiter benutzen kann.
    private static HelpWindow? _open;

    private HelpWindow()
    {
        InitializeComponent();
        Load();
    }

    public static void ShowHelp(Window? owner, string? section = null)
    {
        if (_open == null)
        {
            _open = new HelpWindow();
            if (owner != null && owner.IsVisible)
            {
                _open.Owner = owner;
            }
            // Clearing the static field on close lets the next call create a new window.
            _open.Closed += (_, _) => _open = null;
            _open.Show();
        }
        else
        {
            _open.Activate();
        }

        // Runs for both a new and an already open window, so either one jumps to the requested
        // section.
        if (section != null)
        {
            _open.Select(section);
        }
    }

    private void Load()
    {
        // Only de and fr have their own help file; every other UI language falls back to the
        // English one.
        string code = Loc.Code is "de" or "fr" ? Loc.Code : "en";
        var stream = typeof(HelpWindow).Assembly.GetManifestResourceStream($"DorbeDor.Help.help-{code}.md");
        try
        {
            // A missing resource shows a single "?" heading instead of throwing.
            string markdown = stream == null ? "# ?" : new StreamReader(stream).ReadToEnd();
            // Colours come from the window's theme resources; the fixed brushes apply only when a
            // key is not found.
            var textBrush = (Brush?)TryFindResource("HeaderTextBrush") ?? Brushes.Black;
            var subtleBrush = (Brush?)TryFindResource("SubtleTextBrush") ?? Brushes.Gray;
            var lineBrush = (Brush?)TryFindResource("PanelBorderBrush") ?? Brushes.LightGray;
            var (document, sections) = MarkdownFlow.Render(markdown, textBrush, subtleBrush, lineBrush);
            Viewer.Document = document;
            SectionList.ItemsSource = sections;
        }
        finally
        {
            stream?.Dispose();
        }
    }

    // Von aussen waehlbares Kapitel: matcht den Titelanfang, die Auswahl scrollt hin.
    private void Select(string titleStart)
    {
        if (SectionList.ItemsSource is IEnumerable<MarkdownFlow.Section> sections)
        {
            // If no title matches, the selection is cleared and nothing scrolls.
            SectionList.SelectedItem = sections.FirstOrDefault(s =>
                s.Title.StartsWith(titleStart, StringComparison.OrdinalIgnoreCase));
        }
    }

    private void SectionList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (SectionList.SelectedItem is MarkdownFlow.Section section)
        {
            section.Anchor.BringIntoView();
        }
    }
}
