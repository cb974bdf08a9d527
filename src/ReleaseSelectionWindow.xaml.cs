/*
 * Modal dialog that lists candidate releases and shows a track preview for the highlighted one.
 * Show returns the chosen album, or null when the user cancels or picks none.
 */
namespace DorbeDor;

using System.Text;
using DorbeDor.Metadata;

// Release-Auswahl mit Trackliste.
public partial class ReleaseSelectionWindow : Window
{
    public ReleaseSelectionWindow(IReadOnlyList<AlbumInfo> albums)
    {
        InitializeComponent();
        Releases.ItemsSource = albums;
        // Selecting the first entry fills the preview at once; an empty list leaves nothing
        // selected.
        Releases.SelectedIndex = 0;
    }

    public AlbumInfo? Selected { get; private set; }

    public static AlbumInfo? Show(Window? owner, IReadOnlyList<AlbumInfo> albums)
    {
        var dlg = new ReleaseSelectionWindow(albums) { Owner = owner };
        return dlg.ShowDialog() == true ? dlg.Selected : null;
    }

    private void Releases_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (Releases.SelectedItem is not AlbumInfo album)
        {
            TrackPreview.Text = string.Empty;
            return;
        }
        var sb = new StringBuilder();
        foreach (TrackInfo t in album.Tracks)
        {
            // Track numbers are right-aligned to two places, e.g. " 7. Title", and artists are
            // added only on compilations.
            sb.Append($"{t.Number,2}. {t.Title}");
            if (album.IsCompilation && t.Artist.Length > 0)
            {
                sb.Append($"  ({t.Artist})");
            }
            sb.AppendLine();
        }
        TrackPreview.Text = sb.ToString();
    }

    private void Releases_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (Releases.SelectedItem is AlbumInfo)
        {
            Ok_Click(sender, e);
        }
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        Selected = Releases.SelectedItem as AlbumInfo;
        // Setting DialogResult closes the dialog; without a selection it closes as false, which
        // Show turns into null.
        DialogResult = Selected != null;
    }

    private void None_Click(object sender, RoutedEventArgs e)
    {
        Selected = null;
        DialogResult = false;
    }
}
