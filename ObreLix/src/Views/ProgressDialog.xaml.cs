/*
 * Window showing a header and message; both setters marshal through Dispatcher.Invoke so other
 * threads can update it.
 */
using System.Windows;

namespace ObreLix.Views;

public partial class ProgressDialog : Window
{
    public ProgressDialog()
    {
        InitializeComponent();
    }

    public void Report(string message)
        => Dispatcher.Invoke(() => MessageText.Text = message);

    public void SetHeader(string header)
        => Dispatcher.Invoke(() => HeaderText.Text = header);
}
