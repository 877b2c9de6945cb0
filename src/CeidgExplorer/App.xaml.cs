using System.Windows;

namespace CeidgExplorer
{
    public partial class App : Application
    {
    }
}
