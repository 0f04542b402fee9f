using System.Windows;

namespace GameUpdater
    {
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
        {
        }
    }
