/*
 * Looks up a pallet by the number typed into the entry and shows its details on the page. A
 * search, from the button or the entry's Completed event, parses the number and loads the pallet
 * off the UI thread into the shared _pallet field. LoadDetailsAsync then loads the related
 * product, statuses, supplier or production order and location, and fills the labels. The
 * parent-pallet button replaces _pallet with its parent and reruns the same loader. SetBusy
 * brackets each load, and the details frame stays hidden until a load finishes.
 */
using Eldadex_Common_Portable;

namespace SeldeZo.Pages.Pallet;

public partial class PalletDetailsPage : ContentPage
{
    /// <summary>
    /// The pallet currently shown. A search or a move to the parent sets it, and LoadDetailsAsync
    /// and the parent button read it, so it must be assigned before LoadDetailsAsync runs.
    /// </summary>
    private Eldadex_Common_Portable.Pallet? _pallet;

    public PalletDetailsPage()
    {
        InitializeComponent();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Focus goes to the number entry each time the page appears.
        txtPalletNumber.Focus();
    }

    private void txtPalletNumber_Completed(object sender, EventArgs e)
    {
        // Pressing enter in the entry runs the same search as the button.
        btnSearch_Clicked(sender, e);
    }

    private async void btnSearch_Clicked(object sender, EventArgs e)
    {
        // Input is trimmed before parsing. Empty, null or non-integer text such as "12a" stops
        // here without changing the busy state or the current display.
        if (!int.TryParse(txtPalletNumber.Text?.Trim(), out int number))
        {
            await DisplayAlert("Invalid", "Please enter a valid pallet number.", "OK");
            return;
        }

        SetBusy(true);
        frmDetails.IsVisible = false;
        // The entry is cleared before the load, so it is empty whether the lookup succeeds or
        // fails.
        txtPalletNumber.Text = string.Empty;

        try
        {
            _pallet = await Task.Run(() => Eldadex_Common_Portable.Pallet.Load(number));

            // A null result and a pallet with an empty ID both count as not found. The return
            // still passes through finally, so busy is reset and the details stay hidden.
            if (_pallet == null || _pallet.ID == Guid.Empty)
            {
                await DisplayAlert("Not Found", "Pallet number not found.", "OK");
                return;
            }

            await LoadDetailsAsync();
        }
        catch (Exception ex) {
            await DisplayAlert("Error", $"{ex.Message}\n(PalletDetails.Search)", "OK");
        } 
        finally { SetBusy(false); }
    }

    /// <summary>
    /// Loads each related record in turn on a background thread, awaiting each one, then writes all
    /// labels together on the UI thread. It expects _pallet to be non-null.
    /// </summary>
    private async Task LoadDetailsAsync()
    {
        var product = await Task.Run(() => Product.Load(_pallet!.Product));
        var status = await Task.Run(() => Eldadex_Common_Portable.Status.Load(_pallet!.Status));
        var qaStatus = await Task.Run(() => Eldadex_Common_Portable.Status.Load(_pallet!.QAStatus));

        Eldadex_Common_Portable.Pallet? parentPallet = null;
        string supplierText = string.Empty;
        string locationText = string.Empty;

        if (_pallet!.ParentPallet != Guid.Empty)
            parentPallet = await Task.Run(() => Eldadex_Common_Portable.Pallet.Load(_pallet.ParentPallet));

        // A consignment takes precedence over a production order. With neither, the supplier label
        // stays empty.
        if (_pallet.ConsignmentHeader != Guid.Empty)
        {
            var consignment = await Task.Run(() => Eldadex_Common_Portable.Consignment.Load(_pallet.ConsignmentHeader));
            var supplier = await Task.Run(() => Supplier.Load(consignment.Supplier));
            supplierText = supplier.Name;
        }
        else if (_pallet.Production != Guid.Empty)
        {
            var production = await Task.Run(() => Production_Order.Load(_pallet.Production));
            supplierText = $"Production Order: {production.Number}";
        }

        var offStockStatus = await Task.Run(() =>
            Eldadex_Common_Portable.Status.Load("OFFSTOCK", "Pallet").ID);

        // Location order: an off-stock pallet shows no location even if a cold store is set;
        // otherwise the cold store is used, then the production line, else nothing.
        if (_pallet.Status == offStockStatus)
        {
            locationText = string.Empty;
        }
        else if (_pallet.ColdStore != Guid.Empty)
        {
            var coldStore = await Task.Run(() => ColdStore.Load(_pallet.ColdStore));
            locationText = coldStore.Name;
        }
        else if (_pallet.ProductionLine != Guid.Empty)
        {
            var line = await Task.Run(() =>
                Production_Line.Load(_pallet.ProductionLine));
            locationText = line.Name;
        }

        lblPalletNumber.Text = _pallet.Number.ToString();
        lblProductCode.Text = product.ProductCode;
        lblProductName.Text = product.Name;
        lblOriginalQty.Text = _pallet.OriginalQuanity.ToString();
        lblCurrentQty.Text = _pallet.CurrentQuantity.ToString();
        lblUsedQty.Text = _pallet.UsedQuantity.ToString();
        lblStatus.Text = status.Display;
        lblQAStatus.Text = qaStatus.Display;
        lblSupplier.Text = supplierText;
        lblLocation.Text = locationText;
        lblDepotDate.Text = _pallet.DepotDate?.ToShortDateString() ?? string.Empty;
        lblMinDepotDate.Text = _pallet.MinimumDepotDate?.ToShortDateString()
                                    ?? string.Empty;
        lblMaxDepotDate.Text = _pallet.MaximumDepotDate?.ToShortDateString()
                                    ?? string.Empty;
       
        // The booked-in date is shown when present, otherwise the creation date.
        lblCreatedDate.Text = _pallet.BookedInDate.HasValue
        ? _pallet.BookedInDate.Value.ToString()
        : _pallet.CreatedDate.ToString();

        // The parent button appears only when a parent pallet was loaded.
        if (parentPallet != null)
        {
            btnParentPallet.Text = $"Parent Pallet: {parentPallet.Number}";
            btnParentPallet.IsVisible = true;
        }
        else
        {
            btnParentPallet.IsVisible = false;
        }

        frmDetails.IsVisible = true;
    }

    private async void btnParentPallet_Clicked(object sender, EventArgs e)
    {
        // Ignores a click before any pallet is shown or when the shown pallet has no parent.
        if (_pallet == null || _pallet.ParentPallet == Guid.Empty)
            return;

        SetBusy(true);
        frmDetails.IsVisible = false;

        try
        {
            // The lambda reads the current pallet's parent ID before the field is overwritten with
            // the parent.
            _pallet = await Task.Run(() =>
                Eldadex_Common_Portable.Pallet.Load(_pallet.ParentPallet));
            await LoadDetailsAsync();
        }
        catch (Exception ex) { 
            await DisplayAlert("Error", $"{ex.Message}\n(PalletDetails.ParentPallet)", "OK"); 
        } 
        finally { SetBusy(false); }
    }

    private void SetBusy(bool busy)
    {
        activityIndicator.IsRunning = busy;
        activityIndicator.IsVisible = busy;
        // Only the search button is disabled while busy.
        btnSearch.IsEnabled = !busy;
    }
}
