using System.Windows;

namespace ZentaZo;

public partial class MainWindow : Window
{
    /// <summary>
    /// App sets the DataContext after construction, not here.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
    }
}
