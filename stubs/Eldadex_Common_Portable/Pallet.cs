// Stands in for the company's Eldadex_Common_Portable data library: pallets, their log, sources and
// temperature alerts, kept in the JSON store.
using System.Text.Json;

namespace Eldadex_Common_Portable;

public class Pallet : Record
{
    /// <summary>The number on the label, which the user scans.</summary>
    public int Number { get; set; }
    public decimal OriginalQuanity { get; set; }
    public decimal CurrentQuantity { get; set; }
    public decimal UsedQuantity { get; set; }
    public Guid Product { get; set; }
    public Guid Status { get; set; }
    public Guid QAStatus { get; set; }
    public Guid ConsignmentHeader { get; set; }
    public Guid ConsignmentLine { get; set; }
    public Guid Lot { get; set; }
    public Guid ParentPallet { get; set; }
    public Guid Production { get; set; }
    public Guid ColdStore { get; set; }
    public Guid ProductionLine { get; set; }
    public string Country { get; set; } = string.Empty;
    public string Region { get; set; } = string.Empty;
    public string Variety { get; set; } = string.Empty;
    public string SupplierDeliveryNote { get; set; } = string.Empty;
    public decimal AvgTrayWeight { get; set; }
    public bool SecondClass { get; set; }
    public DateTime CreatedDate { get; set; }
    public DateTime? BookedInDate { get; set; }
    public DateTime? DepotDate { get; set; }
    public DateTime? MinimumDepotDate { get; set; }
    public DateTime? MaximumDepotDate { get; set; }

    public static Pallet Load(Guid id) => Store.Find(d => d.Pallets, id);

    public static Pallet Load(int number) =>
        Store.Find(d => d.Pallets, p => p.Number == number);

    /// <summary>Stores the pallet; a new pallet gets the next free Number.</summary>
    public Pallet Save(User user)
    {
        if (Number == 0) Number = Store.Read(d => d.Pallets.Select(p => p.Number).DefaultIfEmpty().Max()) + 1;
        Store.Save(d => d.Pallets, this);
        return this;
    }

    public void Log(User user, string message, string type) =>
        Store.Write(d => d.PalletLogs.Add(new Pallet_Log
        {
            ID = Guid.NewGuid(), Pallet = ID, User = user.ID, Time = DateTime.Now, Message = message, Type = type
        }));

    /// <summary>
    /// Takes quantity off this pallet onto a new pallet that carries this one's other fields and
    /// has this pallet as its parent. The bool has no effect here.
    /// </summary>
    public Pallet Split(User user, int quantity, bool flag)
    {
        var child = JsonSerializer.Deserialize<Pallet>(JsonSerializer.Serialize(this))!;
        child.ID = Guid.Empty;
        child.Number = 0;
        child.OriginalQuanity = child.CurrentQuantity = quantity;
        child.UsedQuantity = 0;
        child.ParentPallet = ID;
        child.CreatedDate = DateTime.Now;

        CurrentQuantity -= quantity;
        Save(user);
        child.Save(user);
        Log(user, $"Split {quantity} onto pallet {child.Number}", "Split");
        child.Log(user, $"Split {quantity} off pallet {Number}", "Split");
        return child;
    }
}

public class Pallet_Log : Record
{
    public Guid Pallet { get; set; }
    public Guid User { get; set; }
    public DateTime Time { get; set; }
    public string Message { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
}

public class Pallet_Source : Record
{
    public Guid Pallet { get; set; }
    public Guid RawPallet { get; set; }
    public Guid Supplier { get; set; }
    public decimal Percentage { get; set; }

    public void Save(User user) => Store.Save(d => d.PalletSources, this);
}

public class Pallet_Temperature_Alert : Record
{
    public Guid Pallet { get; set; }
    public bool CurrentlyActive { get; set; }

    /// <summary>That pallet's alert record, else an empty one.</summary>
    public static Pallet_Temperature_Alert Load(Pallet pallet) =>
        Store.Find(d => d.PalletTemperatureAlerts, a => a.Pallet == pallet.ID);
}
