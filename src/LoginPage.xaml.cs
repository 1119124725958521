/*
 * Handles the log-in click: empty fields alert at once; otherwise the credentials are checked on a
 * worker thread, a matching user goes into AppState.CurrentUser and the Shell moves to the main
 * menu, while no match or an exception shows an alert instead.
 */
using Eldadex_Common_Portable;
using SeldeZo.Services;

namespace SeldeZo.Pages;

public partial class LoginPage : ContentPage
{
    public LoginPage()
    {
        InitializeComponent();
    }

    private async void btnLogIn_Clicked(object sender, EventArgs e)
    {
        string username = txtUsername.Text?.Trim() ?? string.Empty;
        // Unlike the username, the password is not trimmed, so its spaces count.
        string password = txtPassword.Text ?? string.Empty;

        if (username.Length == 0 || password.Length == 0)
        {
            await DisplayAlert("Invalid", "Please enter your username and password.", "OK");
            return;
        }

        SetBusy(true);
        try
        {
            var user = await Task.Run(() => User.Login(username, password));
            if (user == null)
            {
                await DisplayAlert("Invalid", "Invalid username or password.", "OK");
                return;
            }

            AppState.CurrentUser = user;
            // The password is not left on the page for the next user after Log Off.
            txtPassword.Text = string.Empty;
            await Shell.Current.GoToAsync("//MainMenuPage");
        }
        catch (Exception ex)
        {
            await DisplayAlert("Error", $"{ex.Message}\n(Login.LogIn)", "OK");
        }
        finally
        {
            // Runs on every path past SetBusy(true), including the early return for no match, so
            // the button is enabled again.
            SetBusy(false);
        }
    }

    private void SetBusy(bool busy)
    {
        activityIndicator.IsRunning = busy;
        activityIndicator.IsVisible = busy;
        btnLogIn.IsEnabled = !busy;
    }
}
