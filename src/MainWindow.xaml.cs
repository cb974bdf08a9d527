/*
 * Hosts the main view over MainViewModel. It restores and saves the window placement through
 * SettingsService, forwards drive volume arrivals and removals to the view model, and sends drops
 * and menu clicks to the view model or to other windows. Placement is restored in the constructor,
 * the message hook waits for SourceInitialized, and view model initialization waits for Loaded.
 */
namespace DorbeDor;

using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using DorbeDor.Services;
using DorbeDor.ViewModels;

public partial class MainWindow : Window
{
    private const int WM_DEVICECHANGE = 0x0219;
    private const int DBT_DEVICEARRIVAL = 0x8000;
    private const int DBT_DEVICEREMOVECOMPLETE = 0x8004;
    private const int DBT_DEVTYP_VOLUME = 2;

    private readonly MainViewModel _viewModel;
    private readonly SettingsService _settings;

    public MainWindow(MainViewModel viewModel, SettingsService settings)
    {
        InitializeComponent();
        _viewModel = viewModel;
        _settings = settings;
        DataContext = viewModel;
        // Release selection runs as a modal dialog owned by this window, and the view model
        // receives the chosen album or null.
        viewModel.SelectRelease = albums => ReleaseSelectionWindow.Show(this, albums);
        RestorePlacement();
        // The HWND only exists after SourceInitialized, so the message hook cannot be added in the
        // constructor.
        SourceInitialized += OnSourceInitialized;
        Loaded += async (_, _) => await _viewModel.InitializeAsync();
    }

    private void OnSourceInitialized(object? sender, EventArgs e)
    {
        HwndSource? source = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
        source?.AddHook(WndProc);
    }

    // Empfaengt Geraetewechsel (Inserting/Ejecting) und gibt sie an das ViewModel.
    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // Returning 0 without setting handled leaves the message to any other hooks.
        if (msg != WM_DEVICECHANGE || lParam == 0)
        {
            return 0;
        }

        int eventType = (int)wParam;
        if (eventType != DBT_DEVICEARRIVAL && eventType != DBT_DEVICEREMOVECOMPLETE)
        {
            return 0;
        }
        // Offset 4 is the device type in the broadcast header, and only volume broadcasts carry a
        // unit mask.
        if (Marshal.ReadInt32(lParam, 4) != DBT_DEVTYP_VOLUME)
        {
            return 0;
        }

        // Offset 12 in DEV_BROADCAST_VOLUME is the unit mask, with one bit per drive letter: bit 0
        // is A, so a mask of 0x10 sets bit 4 and yields E.
        uint mask = (uint)Marshal.ReadInt32(lParam, 12);
        bool arrived = eventType == DBT_DEVICEARRIVAL;
        for (int i = 0; i < 26; i++)
        {
            if ((mask & (1 << i)) != 0)
            {
                char letter = (char)('A' + i);
                // Each set bit becomes its own queued view model call, so one broadcast for two
                // drives yields two calls.
                Dispatcher.InvokeAsync(() => _viewModel.OnMediaChangedAsync(letter, arrived));
            }
        }
        return 0;
    }

    // Gespeicherte Platzierungen aus aelteren Layout-Versionen werden einmalig
    // verworfen, das Fenster startet dann auf Standardgroesse.
    private const int LayoutVersion = 2;
    private const double BaseWidth = 1200;
    private const double BaseHeight = 860;

    // Fenster mit der gemerkten Platzierung oeffnen, sofern sichtbar; sonst
    // zentriert mit Standardgroesse, max. 95% des Arbeitsbereichs (Taskleiste bleibt frei).
    private void RestorePlacement()
    {
        // When the stored layout version is older, the placement is dropped and the new version is
        // saved, so the reset does not repeat.
        if (_settings.Settings.WindowLayoutVersion < LayoutVersion)
        {
            _settings.Settings.Window = null;
            _settings.Settings.WindowLayoutVersion = LayoutVersion;
            _settings.Save();
        }

        WindowPlacement? placement = _settings.Settings.Window;
        if (placement == null || placement.Width < MinWidth || placement.Height < MinHeight)
        {
            ApplyDefaultSize();
            return;
        }

        var virtualScreen = new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
            SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
        var saved = new Rect(placement.Left, placement.Top, placement.Width, placement.Height);
        // A rectangle lying wholly outside every monitor would open off screen, so the default
        // size is used instead.
        if (!virtualScreen.IntersectsWith(saved))
        {
            ApplyDefaultSize();
            return;
        }

        // Maximized is applied after the normal bounds are set, so restoring the window returns it
        // to the saved size.
        WindowStartupLocation = WindowStartupLocation.Manual;
        Left = placement.Left;
        Top = placement.Top;
        Width = placement.Width;
        Height = placement.Height;
        if (placement.Maximized)
        {
            WindowState = WindowState.Maximized;
        }
    }

    private void ApplyDefaultSize()
    {
        Rect workArea = SystemParameters.WorkArea;
        // The size is twice the base size, capped at 95% of the work area but never below the
        // minimum: a 1920x1040 work area gives min(2400, 1824) = 1824 wide and min(1720, 988) =
        // 988 high.
        Width = Math.Max(MinWidth, Math.Min(BaseWidth * 2, workArea.Width * 0.95));
        Height = Math.Max(MinHeight, Math.Min(BaseHeight * 2, workArea.Height * 0.95));
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
    }

    private void Settings_Click(object sender, RoutedEventArgs e)
    {
        // Noch nicht uebernommene Eingabe (verzoegertes Binding) zuerst anwenden,
        // sonst liest der Dialog einen veralteten Wert.
        if (Keyboard.FocusedElement is TextBox focused)
        {
            focused.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        }
        var dialog = new SettingsWindow(_viewModel) { Owner = this };
        dialog.ShowDialog();
    }

    // Drag&Drop in die Liste (Ordner oder Einzeldateien).
    private void ConvertList_DragOver(object sender, DragEventArgs e)
    {
        // Copy is offered only for file drops while no rip is running; anything else shows the
        // no-drop cursor.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) && !_viewModel.IsRipping
            ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private async void ConvertList_Drop(object sender, DragEventArgs e)
    {
        if (_viewModel.IsRipping)
        {
            return;
        }
        // Only file drops yield a string array, so any other dropped data is ignored.
        if (e.Data.GetData(DataFormats.FileDrop) is string[] paths)
        {
            await _viewModel.AddPathsAsync(paths);
        }
    }

    private void Help_Click(object sender, RoutedEventArgs e) => HelpWindow.ShowHelp(this);

    private void About_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new AboutWindow { Owner = this };
        dialog.ShowDialog();
    }

    // Log immer ans Ende scrollen.
    private void LogBox_TextChanged(object sender, TextChangedEventArgs e) => LogBox.ScrollToEnd();

    protected override void OnClosing(CancelEventArgs e)
    {
        // If the view model declines, closing is cancelled and the placement is not saved.
        if (!_viewModel.ConfirmClose())
        {
            e.Cancel = true;
            return;
        }

        // Bei Maximierung die Wiederherstellungs-Groesse merken.
        Rect bounds = WindowState == WindowState.Normal
            ? new Rect(Left, Top, Width, Height)
            : RestoreBounds;
        // RestoreBounds holds the normal size while the window is maximized or minimized.
        // Maximized is stored only for a maximized window, so closing while minimized reopens the
        // window in normal state.
        _settings.Settings.Window = new WindowPlacement
        {
            Left = bounds.Left,
            Top = bounds.Top,
            Width = bounds.Width,
            Height = bounds.Height,
            Maximized = WindowState == WindowState.Maximized
        };
        _settings.Save();
        base.OnClosing(e);
    }
}
