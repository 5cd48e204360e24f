using System.Windows;

namespace Garvibex.Converter.Desktop
{
    public partial class App : Application
    {
    }
}
