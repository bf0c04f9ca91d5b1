using System.Windows;

namespace PstSplit
{
    public partial class App : Application
    {

    }
}
