/*
 * Checks the password dialog's view model. A blank password is refused with an error, a confirmed
 * one is trimmed and closes the dialog, the default-password toggle fills or clears the field, and
 * SetAttempt resets the form for a retry.
 */
using ObreLix.ViewModels.Dialogs;

namespace ObreLix.Tests;

/// <summary>The password dialog's rules that the unlock step rests on.</summary>
public class PasswordDialogViewModelTests
{
    [Theory]
    [InlineData("")]
    [InlineData("   ")]
    public void EmptyPasswordIsRefusedWithItsError(string password)
    {
        // Whitespace alone counts as empty.
        bool closed = false;
        var vm = new PasswordDialogViewModel { Password = password, CloseAction = () => closed = true };

        vm.ConfirmCommand.Execute(null);

        Assert.False(closed);
        Assert.True(vm.HasError);
        Assert.Equal("Please enter a password.", vm.ErrorMessage);
        // The dialog stays open and its result stays Cancelled.
        Assert.Equal(PasswordDialogResult.Cancelled, vm.Result);
    }

    [Fact]
    public void ConfirmTrimsThePasswordAndCloses()
    {
        bool closed = false;
        var vm = new PasswordDialogViewModel { Password = "  s3cret ", CloseAction = () => closed = true };

        vm.ConfirmCommand.Execute(null);

        Assert.True(closed);
        Assert.Equal(PasswordDialogResult.Confirmed, vm.Result);
        // Surrounding spaces are trimmed.
        Assert.Equal("s3cret", vm.FinalPassword);
    }

    [Fact]
    public void UseDefaultFillsTheDefaultAndANewAttemptResetsIt()
    {
        var vm = new PasswordDialogViewModel { Password = "typed" };

        vm.UseDefault = true;
        Assert.Equal("PASSWORD", vm.Password);
        vm.UseDefault = false;
        // Turning the default off clears the field; the earlier typed text is not restored.
        Assert.Equal(string.Empty, vm.Password);

        vm.UseDefault = true;
        // A new attempt resets the default toggle and the password and shows the given message.
        // The call without a message clears the error.
        vm.SetAttempt(2, "Incorrect password. Please try again.");
        Assert.Equal(2, vm.AttemptNumber);
        Assert.False(vm.UseDefault);
        Assert.Equal(string.Empty, vm.Password);
        Assert.True(vm.HasError);

        vm.SetAttempt(3);
        Assert.False(vm.HasError);
    }
}
