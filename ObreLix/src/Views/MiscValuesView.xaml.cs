/*
 * Binds the injected MiscValuesViewModel as the data context before loading its XAML.
 */
using System.Windows.Controls;
using ObreLix.ViewModels.Tables;

namespace ObreLix.Views;

public partial class MiscValuesView : UserControl
{
    public MiscValuesView(MiscValuesViewModel vm)
    {
        DataContext = vm;
        InitializeComponent();
    }
}
