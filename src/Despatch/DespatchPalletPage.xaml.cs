/*
 * Despatch page where an operator enters a pallet number, checks the pallet against the despatch
 * and line already held in AppState, and loads it onto that line at a chosen position. A search
 * that passes every check stores the pallet in _pallet, and Load Pallet does nothing until that
 * has happened, so search must come first. Loading saves a link record, marks the pallet off
 * stock, adds its quantity to the line and then sets the despatch status from all of its lines.
 * Store reads and saves run through Task.Run, and alerts and labels are updated after each await.
 */
using Eldadex_Common_Portable;
using SeldeZo.Services;

namespace SeldeZo.Pages.Despatch
{
    public partial class DespatchPalletPage : ContentPage
    {
        /// <summary>
        /// Set by a search and set back to null after a declined prompt, most rejections or a
        /// successful load.
        /// </summary>
        private Eldadex_Common_Portable.Pallet? _pallet;
        /// <summary>
        /// Load position, held between 1 and 30 by the two step buttons and reset to 1 by each
        /// successful search.
        /// </summary>
        private int _position = 1;

        public DespatchPalletPage()
        {
            InitializeComponent();
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();
            // Focus is set even when no line is selected, but the header labels are filled only
            // when a line is selected.
            txtPalletNumber.Focus();

            var line = AppState.SelectedDespatchDetail;
            if (line is null) return;

            try
            {
                // The product is read off the UI thread, and its code and name head the page.
                var product = await Task.Run(() => Product.Load(line.Product));
                lblLineProduct.Text = product.ProductCode + " — " + product.Name;
                lblLineRequired.Text = $"Required: {line.QuantityRequired}  Despatched: {line.DespatchedQuantity}";
            }
            catch (Exception ex)
            {
                // The text in brackets names the step that failed, like the tags used by search
                // and load.
                await DisplayAlert("Error", ex.Message + "\n(DespatchPallet.Appear)", "OK");
            }
        }

        /// <summary>
        /// Pressing Go on the keyboard runs the same search as the button, and not while it is disabled.
        /// </summary>
        private void txtPalletNumber_Completed(object? sender, EventArgs e)
        {
            if (!btnSearch.IsEnabled) return;
            btnSearch_Clicked(sender, e);
        }

        private async void btnSearch_Clicked(object? sender, EventArgs e)
        {
            // Input such as 12a fails the parse, and the box keeps its text so it can be
            // corrected.
            if (!int.TryParse(txtPalletNumber.Text?.Trim(), out int number))
            {
                await DisplayAlert("Invalid", "Please enter a valid pallet number.", "OK");
                return;
            }

            var line = AppState.SelectedDespatchDetail;
            var despatch = AppState.SelectedDespatch;
            // This returns before SetBusy, so the buttons stay enabled when nothing is selected.
            if (line is null || despatch is null) return;

            SetBusy(true);
            // Old details are hidden and the box is cleared before the lookup, so a rejected
            // pallet never appears beside the previous pallet's details.
            frmPalletDetails.IsVisible = false;
            frmDespatch.IsVisible = false;
            txtPalletNumber.Text = string.Empty;

            try
            {
                _pallet = await Task.Run(() => Eldadex_Common_Portable.Pallet.Load(number));

                // A result with an empty ID is treated the same as no result.
                if (_pallet is null || _pallet.ID == Guid.Empty)
                {
                    await DisplayAlert("Not Found", "Pallet number not found.", "OK");
                    return;
                }

                // Hard checks come first (service rules, product match, finished goods), and the
                // prompts that an operator can override follow them.
                var (ok, reason) = PalletValidationService.PalletUsableForDespatch(_pallet, despatch);
                if (!ok)
                {
                    await DisplayAlert("Invalid", reason, "OK");
                    _pallet = null;
                    return;
                }

                // Product identifiers are compared, not codes or names.
                if (_pallet.Product != line.Product)
                {
                    await DisplayAlert("Product Mismatch", "Pallet product does not match despatch line product.", "OK");
                    _pallet = null;
                    return;
                }

                // Confirm product is finished
                var product = await Task.Run(() => Product.Load(_pallet.Product));
                if (!product.Finished)
                {
                    await DisplayAlert("Invalid", "Pallet is not a finished goods product and cannot be despatched.", "OK");
                    _pallet = null;
                    return;
                }

                // Depot date warning
                if (_pallet.DepotDate.HasValue && _pallet.DepotDate.Value < DateTime.Today)
                {
                    bool cont = await DisplayAlert("Depot Date",
                        $"Pallet depot date ({_pallet.DepotDate.Value:dd/MM/yyyy}) has passed. Continue?",
                        "Yes", "No");
                    if (!cont) { _pallet = null; return; }
                }

                // QA positive release check
                var posReleaseStatusId = await Task.Run(() => Status.Load("POSITIVERELEASE", "QA").ID);
                if (_pallet.QAStatus == posReleaseStatusId)
                {
                    bool cont = await DisplayAlert("QA Hold",
                        "Pallet is on QA positive release. A supervisor must authorise this. Continue?",
                        "Yes", "No");
                    if (!cont) { _pallet = null; return; }
                }

                // Temperature alert check
                bool hasTemperatureAlert = false;
                // Any failure while loading the alert counts as an alert, so a supervisor must still
                // authorise the pallet.
                try
                {
                    var alert = await Task.Run(() => Pallet_Temperature_Alert.Load(_pallet));
                    hasTemperatureAlert = alert is not null && alert.ID != Guid.Empty && alert.CurrentlyActive;
                }
                catch { hasTemperatureAlert = true; }

                if (hasTemperatureAlert)
                {
                    bool cont = await DisplayAlert("Temperature Alert",
                        "This pallet has an active temperature alert. A supervisor must authorise this. Continue?",
                        "Yes", "No");
                    if (!cont) { _pallet = null; return; }
                }

                // Display pallet
                lblPalletNumber.Text = _pallet.Number.ToString();
                lblCurrentQty.Text = _pallet.CurrentQuantity.ToString();
                lblProductCode.Text = product.ProductCode;
                lblProductName.Text = product.Name;
                lblDepotDate.Text = _pallet.DepotDate?.ToShortDateString() ?? string.Empty;
                // A new pallet always starts at position 1, whatever was chosen for the previous
                // one.
                _position = 1;
                lblPosition.Text = _position.ToString();

                frmPalletDetails.IsVisible = true;
                frmDespatch.IsVisible = true;
            }
            catch (Exception ex)
            {
                await DisplayAlert("Error", ex.Message + "\n(DespatchPallet.Search)", "OK");
            }
            finally
            {
                // This runs on every return inside the try, including each rejection, so the
                // buttons are enabled again.
                SetBusy(false);
            }
        }

        private void btnDecrement_Clicked(object? sender, EventArgs e)
        {
            if (_position > 1)
            {
                _position--;
                lblPosition.Text = _position.ToString();
            }
        }

        private void btnIncrement_Clicked(object? sender, EventArgs e)
        {
            if (_position < 30)
            {
                _position++;
                lblPosition.Text = _position.ToString();
            }
        }

        private async void btnLoadPallet_Clicked(object? sender, EventArgs e)
        {
            // Nothing can be loaded unless a search has set _pallet.
            if (_pallet is null) return;

            var line = AppState.SelectedDespatchDetail;
            var despatch = AppState.SelectedDespatch;
            if (line is null || despatch is null) return;

            SetBusy(true);
            try
            {
                // Already loaded check
                var existingDespatchPallet = await Task.Run(() => Despatch_Pallet.Load(_pallet));
                // An existing link with a non-empty ID means the pallet is already on a despatch.
                if (existingDespatchPallet is not null && existingDespatchPallet.ID != Guid.Empty)
                {
                    bool move = await DisplayAlert("Already Loaded",
                        "This pallet is already on a pre-despatch. Move it to this despatch?",
                        "Yes", "No");
                    if (!move) { SetBusy(false); return; }

                    // The old link is deleted before the new one is created, so the pallet ends up
                    // on this despatch only, and its quantity comes off the old line. Answering No
                    // keeps the old link and loads nothing.
                    await Task.Run(() => DespatchService.TakeOff(existingDespatchPallet, _pallet, line));
                }

                // This is looked up by code and group, in the same way as the QA status.
                var offStockStatusId = await Task.Run(() => Status.Load("OFFSTOCK", "Pallet").ID);

                // The link ties the pallet to this line at the current position, and it is the
                // first record saved in the block below.
                var despatchPallet = new Despatch_Pallet
                {
                    LineID = line.ID,
                    Pallet = _pallet.ID,
                    Position = _position,
                };

                await Task.Run(() =>
                {
                    despatchPallet.Save(AppState.CurrentUser);

                    _pallet.Status = offStockStatusId;
                    _pallet.Save(AppState.CurrentUser);
                    _pallet.Log(AppState.CurrentUser, $"Pallet loaded onto despatch {despatch.Number}", "Despatched");

                    // Update despatch line quantities
                    line.DespatchedQuantity += _pallet.CurrentQuantity;
                    // The line object held in AppState is changed and saved, so for required 100
                    // and despatched 60, a pallet of 40 brings it to 100.
                    line.Save();

                    // Check if all lines complete — mark despatch ready, otherwise in progress
                    bool allComplete = true;
                    // Complete means every line's despatched quantity has reached its required
                    // quantity, so a line that is over-despatched counts as complete.
                    foreach (var despatchLine in Despatch_Detail.List(despatch.ID))
                    {
                        // The list is read after the line save above, so this pallet's quantity
                        // can count: required 100 with 100 or 110 despatched passes, but 100 with
                        // 90 clears allComplete and ends the loop.
                        if (despatchLine.QuantityRequired > despatchLine.DespatchedQuantity)
                        {
                            allComplete = false;
                            break;
                        }
                    }

                    // READY needs every line complete, and anything less sets PROGRESS.
                    despatch.Status = allComplete
                        ? Status.Load("READY", "Despatch").ID
                        : Status.Load("PROGRESS", "Despatch").ID;
                    // The time is stamped on each load, not only the first.
                    despatch.TimeLoaded = DateTime.Now;
                    despatch.Save(AppState.CurrentUser.ID, true);
                });

                // _pallet is still set here, because the message reads its number, and it is
                // cleared only afterwards.
                await DisplayAlert("Loaded", $"Pallet {_pallet.Number} loaded at position {_position}.", "OK");

                frmPalletDetails.IsVisible = false;
                frmDespatch.IsVisible = false;
                _pallet = null;

                // Refresh line details
                var refreshedLine = await Task.Run(() => Despatch_Detail.Load(line.ID));
                // The shared selection is replaced with the stored line, so the next load starts
                // from saved quantities.
                AppState.SelectedDespatchDetail = refreshedLine;
                var product = await Task.Run(() => Product.Load(refreshedLine.Product));
                lblLineProduct.Text = product.ProductCode + " — " + product.Name;
                lblLineRequired.Text = $"Required: {refreshedLine.QuantityRequired}  Despatched: {refreshedLine.DespatchedQuantity}";
            }
            catch (Exception ex)
            {
                // Any failure inside the save block ends up here, and the pallet stays selected.
                await DisplayAlert("Error", ex.Message + "\n(DespatchPallet.Load)", "OK");
            }
            finally
            {
                SetBusy(false);
            }
        }

        private void SetBusy(bool busy)
        {
            // The spinner and both action buttons switch together.
            activityIndicator.IsRunning = busy;
            activityIndicator.IsVisible = busy;
            // Search and Load Pallet are both disabled, so neither can be tapped again while one runs.
            btnSearch.IsEnabled = !busy;
            btnLoadPallet.IsEnabled = !busy;
        }
    }
}
