/*
 * Binds the injected DiagnosticsViewModel as the data context before loading its XAML.
 */
using System.Windows.Controls;
using ObreLix.ViewModels;

namespace ObreLix.Views;

public partial class DiagnosticsView : UserControl
{
    public DiagnosticsView(DiagnosticsViewModel vm)
    {
        DataContext = vm;
        InitializeComponent();
    }
}
