// Stand-in for the WPF-UI package's snackbar service, which the registry here does not serve.
// ConnectViewModel takes an ISnackbarService and calls none of its members, so the stand-in
// declares none: it only lets the program's container build the view model.
namespace Wpf.Ui;

public interface ISnackbarService
{
}

public sealed class SnackbarService : ISnackbarService
{
}
