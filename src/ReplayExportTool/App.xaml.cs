using DraveVik.Register;
using System.Windows;

namespace ExportTool
{
    /// <summary>
    /// App.xaml 的交互逻辑
    /// </summary>
    public partial class App : Application
    {
    }
}
