using System.Windows;

namespace EarthLuncher
{
    public partial class App : Application
    {
    }
}
