using Eldadex_Common_Portable;

namespace SeldeZo.Services
{
    /// <summary>Keeps a despatch's lines and status in step with the pallets taken off it.</summary>
    public static class DespatchService
    {
        /// <summary>
        /// Deletes the pallet's link and takes its quantity off the linked line; a despatch left
        /// short is in progress again. When the shown line is the linked one, that copy changes.
        /// </summary>
        public static void TakeOff(Despatch_Pallet link, Pallet pallet, Despatch_Detail? shown = null)
        {
            link.Delete();
            var line = shown?.ID == link.LineID ? shown : Despatch_Detail.Load(link.LineID);
            line.DespatchedQuantity -= pallet.CurrentQuantity;
            line.Save();
            if (line.DespatchedQuantity < line.QuantityRequired)
            {
                var despatch = Despatch.Load(line.DespatchID);
                despatch.Status = Status.Load("PROGRESS", "Despatch").ID;
                despatch.Save(AppState.CurrentUser!.ID, true);
            }
        }
    }
}
