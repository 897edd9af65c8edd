/*
 * Hosts a password prompt driven by its view model: the PasswordBox and the view model's Password
 * are kept in step both ways, Enter in either input runs the confirm command, and the view model
 * closes the window through CloseAction.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ObreLix.ViewModels.Dialogs;

namespace ObreLix.Views.Dialogs
{
    public partial class PasswordDialog : Window
    {
        private readonly PasswordDialogViewModel _vm;

        public PasswordDialog(PasswordDialogViewModel vm)
        {
            _vm = vm;
            DataContext = vm;
            InitializeComponent();

            // Setting DialogResult closes the window; any result other than Cancelled counts as
            // true.
            vm.CloseAction = () => DialogResult =  vm.Result != PasswordDialogResult.Cancelled;

            vm.PropertyChanged += (_, e) =>
            {
                // Copies view-model changes into PwdBox by hand, as PasswordBox.Password is not
                // bindable.
                if (e.PropertyName == nameof(PasswordDialogViewModel.Password))
                    PwdBox.Password = vm.Password;
            };

            Loaded += (_, _) => PwdBox.Focus();
        }

        private void PwdBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (sender is PasswordBox box)
                _vm.Password = box.Password;
        }

        private void PwdBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
                _vm.ConfirmCommand.Execute(null);
        }

        private void TxtBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
                _vm.ConfirmCommand.Execute(null);
        }
    }
}
