/*
 * WinUI application entry that creates and shows the main window when the app is launched.
 */
using Microsoft.UI.Xaml;

namespace VibeVac.Windows;

public sealed partial class App : Application
{
    Window? mainWindow;

    public App() => InitializeComponent();

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        mainWindow = new MainWindow();
        mainWindow.Activate();
    }
}
