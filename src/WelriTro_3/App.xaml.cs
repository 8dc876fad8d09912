/*
 * Starts the WPF application by parsing command-line arguments into the shared global settings,
 * then running the Prism bootstrapper.
 */
using Prism.Unity;
using System.Windows;
using DeviceConfigurator.Interfaces;

namespace WelriTro_3
{
    /// <summary>
    /// Логика взаимодействия для App.xaml
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            Bootstrapper bootstrapper = new Bootstrapper();
            // Arguments are parsed before Run, so the settings are already filled when the
            // bootstrapper starts.
            GlobalSettings.Instance.ParseParameters(e.Args);
            bootstrapper.Run();
        }
    }
}
