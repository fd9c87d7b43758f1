using System.Windows;

namespace iTube_Lite
{
    /// <summary>
    /// The window that btnshow_Click opens. No control of MainWindow.xaml is joined to that
    /// handler, so it stays a plain window.
    /// </summary>
    public class itube_player : Window
    {
    }
}
