namespace DorbeDor;

using DorbeDor.ViewModels;

// Einstellungen als eigenes Fenster (Umschalter, Namensschema und Speicheroptionen
// aendern den Zustand sofort).
public partial class SettingsWindow : Window
{
    public SettingsWindow(MainViewModel viewModel)
    {
        InitializeComponent();
        // Shares the main view model, so every change applies immediately and there is nothing to
        // confirm or undo.
        DataContext = viewModel;
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
