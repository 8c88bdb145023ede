using System.Windows;

namespace TopoMap
{
    public partial class App : Application
    {
    }
}
