using System.Windows;

namespace ProjectPioneer.Launcher;

public partial class App : Application
{
}
