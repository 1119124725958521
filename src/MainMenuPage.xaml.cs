/*
 * Shows the main menu: it greets the logged-in user from the shared AppState and sends each button
 * to a page by its Shell route name. Log-off clears that shared user and goes back to the login
 * route by absolute path.
 */
using Microsoft.Maui.Controls;
using System;
using SeldeZo.Services;

namespace SeldeZo.Pages
{
    public partial class MainMenuPage : ContentPage
    {
        public MainMenuPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The greeting is set each time the page appears, so it shows whoever is logged in then.
        /// With no user, the label keeps whatever text it already had.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();

            if (AppState.CurrentUser is not null)
            {
                lblWelcome.Text =
                    "Welcome, " + AppState.CurrentUser.Username;
            }
        }

        private async void btnPalletDetails_Clicked(object sender, EventArgs e)
        {
            await Shell.Current.GoToAsync("PalletDetailsPage");
        }

        private async void btnPalletMove_Clicked(object sender, EventArgs e)
        {
            await Shell.Current.GoToAsync("PalletMovePage");
        }

        private async void btnPalletSplit_Clicked(object sender, EventArgs e)
        {
            await Shell.Current.GoToAsync("PalletSplitPage");
        }

        private async void btnPalletBookIn_Clicked(object sender, EventArgs e)
        {
            await Shell.Current.GoToAsync("PalletBookInPage");
        }

        /// <summary>
        /// This book-in button opens the consignment list, not the pallet book-in page.
        /// </summary>
        private async void btnBookIn_Clicked(
            object sender,
            EventArgs e)
        {
            await Shell.Current.GoToAsync(
                "ConsignmentListPage");
        }

        /// <summary>
        /// Despatch starts from a list page, like book-in.
        /// </summary>
        private async void btnDespatch_Clicked(
                    object sender,
                    EventArgs e)
        {
            await Shell.Current.GoToAsync(
                "DespatchListPage");
        }      

        private async void btnLogOff_Clicked(object sender, EventArgs e)
        {
            // Clear the logged-in user
            AppState.CurrentUser = null;

            // Navigate to the Login Page
            // Using absolute navigation to ensure Shell resets correctly
            await Shell.Current.GoToAsync("//LoginPage");
        }
    }
}
