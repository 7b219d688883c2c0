using System.Windows;

namespace ALNERO.App
{
    public partial class App : Application { }
}
