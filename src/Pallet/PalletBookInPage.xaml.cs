/*
 * Books a pallet into stock in two steps. A search parses the typed number, loads the pallet on a
 * background thread and rejects it unless its status is the "NEW" pallet status. It then fills the
 * details and book-in panels with product data, plus supplier data when a consignment is linked.
 * The book-in button checks the actual quantity, sets the "ONSTOCK" status, saves and logs the
 * pallet, records a supplier source row when a supplier was found, and prints. Both steps share
 * _pallet and _consignmentSupplier, so book-in does nothing until a search has succeeded.
 */
using Eldadex_Common_Portable;
using SeldeZo.Services;

namespace SeldeZo.Pages.Pallet;

public partial class PalletBookInPage : ContentPage
{
    /// <summary>
    /// Set by a search; cleared after a rejected status or a completed book-in, and book-in returns
    /// early while it is null.
    /// </summary>
    private Eldadex_Common_Portable.Pallet _pallet;
    /// <summary>
    /// Supplier of the pallet's consignment, or Guid.Empty when the pallet has no consignment.
    /// </summary>
    private Guid _consignmentSupplier;

    public PalletBookInPage()
    {
        InitializeComponent();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Focuses the number entry so a number can be typed without tapping the field first.
        txtPalletNumber.Focus();
    }

    /// <summary>
    /// The Go key runs the same search as the button, and not while it is disabled.
    /// </summary>
    private void txtPalletNumber_Completed(object sender, EventArgs e)
    {
        if (!btnSearch.IsEnabled) return;
        btnSearch_Clicked(sender, e);
    }

    private async void btnSearch_Clicked(object? sender, EventArgs e)
    {
        if (!int.TryParse(txtPalletNumber.Text?.Trim(), out int number))
        {
            await DisplayAlert("Invalid", "Please enter a valid pallet number.", "OK");
            return;
        }

        SetBusy(true);
        frmDetails.IsVisible = false;
        frmBookIn.IsVisible  = false;
        // Clearing the entry before loading leaves it ready for the next number whatever the
        // outcome, since the parsed value is already held in number.
        txtPalletNumber.Text = string.Empty;

        try
        {
            _pallet = await Task.Run(() => Eldadex_Common_Portable.Pallet.Load(number));

            if (_pallet == null || _pallet.ID == Guid.Empty)
            {
                await DisplayAlert("Not Found", "Pallet number not found.", "OK");
                return;
            }

            // Status IDs are looked up by code and type on each search rather than kept between
            // calls.
            Guid newStatusID = await Task.Run(() => Eldadex_Common_Portable.Status.Load("NEW", "Pallet").ID);
            if (_pallet.Status != newStatusID)
            {
                await DisplayAlert("Invalid", "Only NEW pallets can be booked in.", "OK");
                _pallet = null;
                return;
            }

            Product product = await Task.Run(() => Eldadex_Common_Portable.Product.Load(_pallet.Product));
            string supplierName = string.Empty;
            // Reset here so a supplier from an earlier pallet is not carried into this one.
            _consignmentSupplier = Guid.Empty;

            if (_pallet.ConsignmentHeader != Guid.Empty)
            {
                var consignment = await Task.Run(() =>
                    Eldadex_Common_Portable.Consignment.Load(_pallet.ConsignmentHeader));
                var supplier = await Task.Run(() =>
                    Eldadex_Common_Portable.Supplier.Load(consignment.Supplier));
                supplierName = supplier.Name;
                _consignmentSupplier = consignment.Supplier;
            }

            lblPalletNumber.Text = _pallet.Number.ToString();
            lblOriginalQty.Text  = _pallet.OriginalQuanity.ToString();
            lblProductCode.Text  = product.ProductCode;
            lblProductName.Text  = product.Name;
            lblSupplier.Text     = supplierName;
            // Actual quantity defaults to the original quantity, so an unchanged pallet needs only
            // the book-in tap.
            txtActualQty.Text    = _pallet.OriginalQuanity.ToString();
            chkSecondClass.IsChecked = false;
            frmDetails.IsVisible = true;
            frmBookIn.IsVisible  = true;
        }
        catch (Exception ex)
        {
            await DisplayAlert("Error", $"{ex.Message}\n(PalletBookIn.Search)", "OK");
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async void btnBookIn_Clicked(object? sender, EventArgs e)
    {
        if (_pallet == null) return;

        if (!decimal.TryParse(txtActualQty.Text?.Trim(), out decimal actualQty) || actualQty <= 0)
        {
            await DisplayAlert("Invalid", "Please enter a valid actual quantity.", "OK");
            return;
        }

        // Refuses quantities of twice the original or more; for example, an original of 50 accepts
        // 99 but rejects 100.
        if (_pallet.OriginalQuanity * 2 <= actualQty)
        {
            await DisplayAlert("Invalid", "Actual quantity is too great compared to the original quantity.", "OK");
            return;
        }

        SetBusy(true);
        try
        {
            Guid bookedInID = await Task.Run(() => Eldadex_Common_Portable.Status.Load("ONSTOCK", "Pallet").ID);

            // These fields are changed in memory before the save, so if the save throws, _pallet
            // keeps the new values and the panels stay shown.
            _pallet.CurrentQuantity = actualQty;
            _pallet.SecondClass     = chkSecondClass.IsChecked;
            _pallet.Status          = bookedInID;
            _pallet.BookedInDate    = DateTime.Now;

            await Task.Run(() =>
            {
                _pallet.Save(AppState.CurrentUser);
                _pallet.Log(AppState.CurrentUser, $"Pallet booked in. Actual qty: {actualQty}", "Booked In");

                if (_consignmentSupplier != Guid.Empty)
                {
                    // Records the pallet as its own raw source, taken wholly (100 percent) from
                    // the consignment supplier.
                    var source = new Eldadex_Common_Portable.Pallet_Source
                    {
                        Pallet     = _pallet.ID,
                        RawPallet  = _pallet.ID,
                        Percentage = 100,
                        Supplier   = _consignmentSupplier
                    };
                    source.Save(AppState.CurrentUser);
                }

                // Printing runs in the same background task after the save, so a print failure is
                // reported as an error even though the pallet is already saved.
                PrinterService.Print(_pallet);
            });

            await DisplayAlert("Booked In", $"Pallet {_pallet.Number} booked in with {actualQty} units.", "OK");
            frmDetails.IsVisible = false;
            frmBookIn.IsVisible  = false;
            _pallet = null;
        }
        catch (Exception ex)
        {
            await DisplayAlert("Error", $"{ex.Message}\n(PalletBookIn.BookIn)", "OK");
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Disabling both buttons also blocks the Go key, because txtPalletNumber_Completed checks
    /// btnSearch.IsEnabled.
    /// </summary>
    private void SetBusy(bool busy)
    {
        activityIndicator.IsRunning = busy;
        activityIndicator.IsVisible = busy;
        btnSearch.IsEnabled         = !busy;
        btnBookIn.IsEnabled         = !busy;
    }
}
