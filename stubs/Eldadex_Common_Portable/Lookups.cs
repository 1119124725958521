// Stands in for the company's Eldadex_Common_Portable data library: users, statuses and the
// look-up records that the pages read by ID, kept in the JSON store.
namespace Eldadex_Common_Portable;

public class User : Record
{
    public string Username { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;

    /// <summary>The stored user whose username and password both match, else null.</summary>
    public static User? Login(string username, string password) =>
        Store.Read(d => d.Users.FirstOrDefault(u => u.Username == username && u.Password == password));
}

public class Status : Record
{
    public string Code { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public string Display { get; set; } = string.Empty;

    public static Status Load(Guid id) => Store.Find(d => d.Statuses, id);

    /// <summary>Code and type compare without regard to case.</summary>
    public static Status Load(string code, string type) =>
        Store.Find(d => d.Statuses, s => Store.Same(s.Code, code) && Store.Same(s.Type, type));
}

public class Product : Record
{
    public string Name { get; set; } = string.Empty;
    public string ProductCode { get; set; } = string.Empty;
    public decimal DefaultTrayWeight { get; set; }
    public bool Finished { get; set; }

    public static Product Load(Guid id) => Store.Find(d => d.Products, id);
}

public class Supplier : Record
{
    public string Name { get; set; } = string.Empty;

    public static Supplier Load(Guid id) => Store.Find(d => d.Suppliers, id);
}

public class Production_Order : Record
{
    public string Number { get; set; } = string.Empty;

    public static Production_Order Load(Guid id) => Store.Find(d => d.ProductionOrders, id);
}

/// <summary>A place a pallet can be moved to: a cold store or a production line.</summary>
public abstract class Location : Record
{
    public string Name { get; set; } = string.Empty;
    public bool Active { get; set; } = true;

    private protected static List<ListItem> List<T>(Func<Data, List<T>> table, bool activeOnly) where T : Location =>
        Store.Read(d => table(d).Where(l => l.Active || !activeOnly)
            .Select(l => new ListItem { ID = l.ID, Name = l.Name }).ToList());

    public class ListItem
    {
        public Guid ID { get; set; }
        public string Name { get; set; } = string.Empty;
    }
}

public class ColdStore : Location
{
    public static ColdStore Load(Guid id) => Store.Find(d => d.ColdStores, id);

    public static List<ListItem> List(bool activeOnly) => List(d => d.ColdStores, activeOnly);
}

public class Production_Line : Location
{
    public static Production_Line Load(Guid id) => Store.Find(d => d.ProductionLines, id);

    public static List<ListItem> List(bool activeOnly) => List(d => d.ProductionLines, activeOnly);
}

public class TrayType : Record
{
    public string Name { get; set; } = string.Empty;

    public static TrayType Load(Guid id) => Store.Find(d => d.TrayTypes, id);
}

public class PalletType : Record
{
    public string Name { get; set; } = string.Empty;

    public static PalletType Load(Guid id) => Store.Find(d => d.PalletTypes, id);
}
