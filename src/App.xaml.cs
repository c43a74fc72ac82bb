using Microsoft.UI;
using Microsoft.UI.Xaml;
using CalviRa.Services;

namespace CalviRa
{
  /// <summary>
  /// Provides application-specific behavior to supplement the default Application class.
  /// </summary>
  public partial class App : Application
  {
    /// <summary>
    /// Initializes the singleton application object.  This is the first line of authored code
    /// executed, and as such is the logical equivalent of main() or WinMain().
    /// </summary>
    public App()
    {
      InitializeComponent();
      // This handler is empty, so it neither marks exceptions handled nor logs them.
      UnhandledException += (_, e) =>
      {
      };

    }

    /// <summary>
    /// Stays null until OnLaunched runs, so callers must check it before use.
    /// </summary>
    public static MainWindow? MainWindow { get; private set; }

    /// <summary>
    /// Invoked when the application is launched normally by the end user.  Other entry points
    /// will be used such as when the application is launched to open a specific file.
    /// </summary>
    /// <param name="args">Details about the launch request and process.</param>
    protected override void OnLaunched(Microsoft.UI.Xaml.LaunchActivatedEventArgs args)
    {
      // Language and license state are loaded before the main window is created, so the window can
      // use both from its first frame.
      Loc.Load();
      License.Load();
      
      MainWindow = new MainWindow();
      MainWindow.Activate();
    }
  }
}
