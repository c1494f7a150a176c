using System.Windows;

namespace Vlc.DotNet.Wpf.Samples
{
    public partial class App : Application
    {
    }
}
