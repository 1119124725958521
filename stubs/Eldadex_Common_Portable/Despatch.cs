// Stands in for the company's Eldadex_Common_Portable data library: despatches, their lines and
// the pallets loaded on them, kept in the JSON store.
namespace Eldadex_Common_Portable;

public class Despatch : Record
{
    public string Number { get; set; } = string.Empty;
    public string CustomerName { get; set; } = string.Empty;
    public string DepotName { get; set; } = string.Empty;
    public DateTime DespatchDate { get; set; }
    public DateTime RequiredDate { get; set; }
    public Guid Status { get; set; }
    public DateTime? TimeLoaded { get; set; }

    public static Despatch Load(Guid id) => Store.Find(d => d.Despatches, id);

    /// <summary>The bool has no effect here.</summary>
    public void Save(Guid userId, bool flag) => Store.Save(d => d.Despatches, this);

    /// <summary>Despatches whose status is one of the comma-separated IDs and whose required date lies from..to.</summary>
    public static List<ListItem> List(DateTime from, DateTime to, string statusIds)
    {
        var statuses = Store.Ids(statusIds);
        return Store.Read(d => d.Despatches
            .Where(x => statuses.Contains(x.Status) && x.RequiredDate >= from && x.RequiredDate <= to)
            .Select(x => new ListItem
            {
                ID = x.ID, Number = x.Number, CustomerName = x.CustomerName, DepotName = x.DepotName,
                RequiredDate = x.RequiredDate
            }).ToList());
    }

    public class ListItem
    {
        public Guid ID { get; set; }
        public string Number { get; set; } = string.Empty;
        public string CustomerName { get; set; } = string.Empty;
        public string DepotName { get; set; } = string.Empty;
        public DateTime RequiredDate { get; set; }
    }
}

/// <summary>A despatch's line.</summary>
public class Despatch_Detail : Record
{
    public Guid DespatchID { get; set; }
    public Guid Product { get; set; }
    public decimal QuantityRequired { get; set; }
    public decimal DespatchedQuantity { get; set; }
    public Guid? OrigTrayType { get; set; }
    public Guid? OrigPalletType { get; set; }

    public static Despatch_Detail Load(Guid id) => Store.Find(d => d.DespatchDetails, id);

    public void Save() => Store.Save(d => d.DespatchDetails, this);

    public static List<ListItem> List(Guid despatchId) =>
        Store.Read(d => d.DespatchDetails.Where(l => l.DespatchID == despatchId)
            .Select(l => new ListItem
            {
                ID = l.ID,
                ProductName = d.Products.FirstOrDefault(p => p.ID == l.Product)?.Name ?? string.Empty,
                QuantityRequired = l.QuantityRequired,
                DespatchedQuantity = l.DespatchedQuantity,
                OrigTrayType = l.OrigTrayType,
                OrigPalletType = l.OrigPalletType
            }).ToList());

    public class ListItem
    {
        public Guid ID { get; set; }
        public string ProductName { get; set; } = string.Empty;
        public decimal QuantityRequired { get; set; }
        public decimal DespatchedQuantity { get; set; }
        public Guid? OrigTrayType { get; set; }
        public Guid? OrigPalletType { get; set; }
    }
}

/// <summary>A pallet loaded on a despatch line.</summary>
public class Despatch_Pallet : Record
{
    public Guid LineID { get; set; }
    public Guid Pallet { get; set; }
    public int Position { get; set; }

    /// <summary>That pallet's link, else an empty one.</summary>
    public static Despatch_Pallet Load(Eldadex_Common_Portable.Pallet pallet) =>
        Store.Find(d => d.DespatchPallets, x => x.Pallet == pallet.ID);

    public void Save(User user) => Store.Save(d => d.DespatchPallets, this);

    public void Delete() => Store.Delete(d => d.DespatchPallets, ID);
}
