/*
 * Binds the injected ConnectViewModel as the data context before loading its XAML.
 */
using System.Windows.Controls;
using ObreLix.ViewModels;

namespace ObreLix.Views;

public partial class ConnectView : UserControl
{
    public ConnectView(ConnectViewModel vm)
    {
        DataContext = vm;
        InitializeComponent();
    }
}
