/*
 * Lets a user look up a pallet by number, check that it can be split, pick a quantity, and split
 * that many units onto a new pallet whose label is then printed. A search loads the pallet into
 * _pallet and shows the detail and split frames only after every check passes. The increment and
 * decrement buttons keep _splitQty within that pallet's limits, and the split handler acts on
 * whatever _pallet holds. SetBusy wraps each background call.
 */
using Eldadex_Common_Portable;
using SeldeZo.Services;

namespace SeldeZo.Pages.Pallet;

public partial class PalletSplitPage : ContentPage
{
    private Eldadex_Common_Portable.Pallet _pallet;
    /// <summary>
    /// Kept between 1 and CurrentQuantity - 1 so both pallets keep at least one unit; for example,
    /// a pallet of 5 allows 1 to 4.
    /// </summary>
    private int _splitQty = 1;

    public PalletSplitPage()
    {
        InitializeComponent();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        txtPalletNumber.Focus();
    }

    private void txtPalletNumber_Completed(object sender, EventArgs e)
    {
        // Pressing Enter searches only when not busy, so it follows the same rule as the disabled
        // button.
        if (!btnSearch.IsEnabled) return;
        btnSearch_Clicked(sender, e);
    }

    private async void btnSearch_Clicked(object sender, EventArgs e)
    {
        if (!int.TryParse(txtPalletNumber.Text?.Trim(), out int number))
        {
            await DisplayAlert("Invalid", "Please enter a valid pallet number.", "OK");
            return;
        }

        SetBusy(true);
        frmDetails.IsVisible = false;
        frmSplit.IsVisible = false;
        // The number is already parsed, so the entry is cleared up front and the next scan starts
        // empty.
        txtPalletNumber.Text = string.Empty;

        try
        {
            _pallet = await Task.Run(() => Eldadex_Common_Portable.Pallet.Load(number));

            // A pallet with an empty ID counts as not found, the same as a null result.
            if (_pallet == null || _pallet.ID == Guid.Empty)
            {
                await DisplayAlert("Not Found", "Pallet number not found.", "OK");
                return;
            }

            var (valid, message) = PalletValidationService.PalletUsable(_pallet);

            if (!valid)
            {
                await DisplayAlert("Invalid", message, "OK");
                _pallet = null;
                return;
            }

            // With one unit the allowed range 1 to CurrentQuantity - 1 would be empty.
            if (_pallet.CurrentQuantity <= 1)
            {
                await DisplayAlert("Invalid", "Pallet must have more than 1 unit to split.", "OK");
                _pallet = null;
                return;
            }

            Eldadex_Common_Portable.Product product = await Task.Run(() =>
                Eldadex_Common_Portable.Product.Load(_pallet.Product));

            lblPalletNumber.Text = _pallet.Number.ToString();
            lblCurrentQty.Text = _pallet.CurrentQuantity.ToString();
            lblProductName.Text = product.Name;
            // Reset for every search so a quantity chosen for an earlier pallet cannot exceed the
            // new pallet's limit.
            _splitQty = 1;
            lblSplitQty.Text = _splitQty.ToString();

            frmDetails.IsVisible = true;
            frmSplit.IsVisible = true;
        }
        catch (Exception ex)
        {
            await DisplayAlert("Error", $"{ex.Message}\n(PalletSplit.Search)", "OK");
        }
        finally
        {
            SetBusy(false);
        }
    }

    private void btnDecrement_Clicked(object sender, EventArgs e)
    {
        if (_splitQty > 1)
        {
            _splitQty--;
            lblSplitQty.Text = _splitQty.ToString();
        }
    }

    private void btnIncrement_Clicked(object sender, EventArgs e)
    {
        // Before a successful search there is no limit to check against, so the count cannot be
        // raised.
        if (_pallet != null && _splitQty < _pallet.CurrentQuantity - 1)
        {
            _splitQty++;
            lblSplitQty.Text = _splitQty.ToString();
        }
    }

    /// <summary>
    /// The Split button is disabled while busy, so a second tap during a split starts nothing.
    /// </summary>
    private async void btnSplitPallet_Clicked(object sender, EventArgs e)
    {
        if (_pallet == null) return;

        bool confirm = await DisplayAlert("Confirm Split",
            $"Split {_splitQty} units off pallet {_pallet.Number}?", "Yes", "No");
        if (!confirm) return;

        SetBusy(true);

        try
        {
            try
            {
                Eldadex_Common_Portable.Pallet newPallet = await Task.Run(() =>
                    _pallet.Split(AppState.CurrentUser, _splitQty, false));

                // If printing throws, the split has already happened, but the success alert and
                // the frame reset are skipped.
                await Task.Run(() =>
                {
                    PrinterService.Print(newPallet);
                });

                await DisplayAlert("Split Complete",
                    $"New pallet {newPallet.Number} created with {_splitQty} units.", "OK");

                frmDetails.IsVisible = false;
                frmSplit.IsVisible = false;
                // After a split the handler returns at once until a new search loads a pallet.
                _pallet = null;
            }
            catch (Exception ex)
            {
                // The bracketed tag tells split errors apart from search errors.
                await DisplayAlert("Error", $"{ex.Message}\n(PalletSplit.Split)", "OK");
            }
        }
        finally
        {
            SetBusy(false);
        }
    }

    private void SetBusy(bool busy)
    {
        activityIndicator.IsRunning = busy;
        activityIndicator.IsVisible = busy;
        btnSearch.IsEnabled = !busy;
        btnSplitPallet.IsEnabled = !busy;
    }
}
