using System.Windows;
using System.Windows.Media.Animation;

namespace DrareRia.V8AccountManagement.Setup
{
    public partial class App : Application
    {
    }
}
