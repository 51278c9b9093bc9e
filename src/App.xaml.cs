/*
 * Application class whose constructor runs crash-reporter setup before the XAML-declared startup
 * window opens.
 */
using System.Windows;

namespace QuateFen;

public partial class App : Application
{
    public App()
    {
        // Hook up crash reporting before any other startup work.
        CrashReporter.Initialize();
    }
}
