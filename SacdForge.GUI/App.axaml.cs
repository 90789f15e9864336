/*
 * Starts the Avalonia app by loading its XAML and initializing InternalEngineManager, then, on a
 * classic desktop lifetime, opens MainWindow and calls Cleanup when the app exits.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using System.Runtime.Versioning;
using SacdForge.Core;
using SacdForge.GUI;

namespace SacdForge.GUI
{
    [SupportedOSPlatform("windows")]
    public class App : Application
    {
        public override void Initialize()
        {
            AvaloniaXamlLoader.Load(this);
        }

        [SupportedOSPlatform("windows")]
        public override void OnFrameworkInitializationCompleted()
        {
            // Runs before MainWindow is built and under every lifetime, but Cleanup is hooked only
            // for the desktop lifetime below.
            InternalEngineManager.Initialize();

            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                desktop.MainWindow = new MainWindow();
                
                desktop.Exit += (sender, e) =>
                {
                    InternalEngineManager.Cleanup();
                };
            }

            base.OnFrameworkInitializationCompleted();
        }
    }
}
