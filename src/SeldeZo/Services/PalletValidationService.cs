using Eldadex_Common_Portable;

namespace SeldeZo.Services
{
    /// <summary>
    /// Checks that the pallet pages run on a scanned pallet. Each returns whether the pallet may be
    /// used and, if not, the reason that the page shows.
    /// </summary>
    public static class PalletValidationService
    {
        /// <summary>
        /// A pallet is usable once booked in and while it holds something. A pallet that is off
        /// stock because it sits on a despatch stays usable.
        /// </summary>
        public static (bool, string) PalletUsable(Pallet pallet)
        {
            if (pallet.Status == Status.Load("NEW", "Pallet").ID)
                return (false, "Pallet has not been booked in.");

            if (pallet.CurrentQuantity <= 0)
                return (false, "Pallet has no quantity left.");

            return (true, string.Empty);
        }

        /// <summary>
        /// A usable pallet may go on the despatch when the despatch date lies within its depot
        /// dates; a null date sets no limit.
        /// </summary>
        public static (bool, string) PalletUsableForDespatch(Pallet pallet, Despatch despatch)
        {
            var (usable, reason) = PalletUsable(pallet);
            if (!usable)
                return (false, reason);

            if (despatch.DespatchDate < pallet.MinimumDepotDate)
                return (false, $"Despatch date is before the pallet's minimum depot date ({pallet.MinimumDepotDate:dd/MM/yyyy}).");

            if (despatch.DespatchDate > pallet.MaximumDepotDate)
                return (false, $"Despatch date is after the pallet's maximum depot date ({pallet.MaximumDepotDate:dd/MM/yyyy}).");

            return (true, string.Empty);
        }
    }
}
