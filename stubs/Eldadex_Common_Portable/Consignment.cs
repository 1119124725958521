// Stands in for the company's Eldadex_Common_Portable data library: consignments, their lines and
// lots, kept in the JSON store.
namespace Eldadex_Common_Portable;

public class Consignment : Record
{
    public string ConsNo { get; set; } = string.Empty;
    public Guid Supplier { get; set; }
    public Guid Status { get; set; }
    public DateTime OrderDate { get; set; }
    public DateTime ExpectedDate { get; set; }
    public bool QA_Delivery_Vehicle_Clean { get; set; }
    public bool QA_Packaging_Free_Of_Contaminents { get; set; }
    public bool QA_Pallets_Intact { get; set; }
    public Guid ModifiedBy { get; set; }

    public static Consignment Load(Guid id) => Store.Find(d => d.Consignments, id);

    public void Save(Guid userId) => Store.Save(d => d.Consignments, this);

    /// <summary>
    /// Consignments whose status is one of the comma-separated IDs and whose expected date lies
    /// from..to; a null supplier filters nothing.
    /// </summary>
    public static List<ListItem> List(string statusIds, DateTime from, DateTime to, Guid? supplier)
    {
        var statuses = Store.Ids(statusIds);
        return Store.Read(d => d.Consignments
            .Where(c => statuses.Contains(c.Status) && c.ExpectedDate >= from && c.ExpectedDate <= to
                        && (supplier == null || c.Supplier == supplier))
            .Select(c => new ListItem
            {
                ID = c.ID,
                Number = c.ConsNo,
                Supplier = d.Suppliers.FirstOrDefault(s => s.ID == c.Supplier)?.Name ?? string.Empty,
                OrderDate = c.OrderDate,
                ExpectedDate = c.ExpectedDate
            }).ToList());
    }

    public class ListItem
    {
        public Guid ID { get; set; }
        public string Number { get; set; } = string.Empty;
        public string Supplier { get; set; } = string.Empty;
        public DateTime OrderDate { get; set; }
        public DateTime ExpectedDate { get; set; }
    }
}

/// <summary>A consignment's line.</summary>
public class Consignment_Detail : Record
{
    public Guid ConsignmentID { get; set; }
    public Guid ProductID { get; set; }
    public decimal Quantity { get; set; }
    public decimal QuantityReceived { get; set; }
    public string Country { get; set; } = string.Empty;
    public string Region { get; set; } = string.Empty;
    public string Variety { get; set; } = string.Empty;
    public Guid Status { get; set; }
    public Guid LastModifiedBy { get; set; }

    /// <summary>The sum of OriginalQuanity of the stored pallets on this line, worked out on Load.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public decimal TotalOriginalQuantity { get; private set; }

    public static Consignment_Detail Load(Guid id) => Store.Read(d =>
    {
        var line = d.ConsignmentDetails.FirstOrDefault(l => l.ID == id) ?? new Consignment_Detail();
        line.TotalOriginalQuantity = d.Pallets.Where(p => p.ConsignmentLine == id).Sum(p => p.OriginalQuanity);
        return line;
    });

    public void Save(Guid userId) => Store.Save(d => d.ConsignmentDetails, this);

    public static List<ListItem> List(Guid consignmentId) =>
        Store.Read(d => d.ConsignmentDetails.Where(l => l.ConsignmentID == consignmentId)
            .Select(l => new ListItem
            {
                ID = l.ID,
                ProductName = d.Products.FirstOrDefault(p => p.ID == l.ProductID)?.Name ?? string.Empty,
                Quantity = l.Quantity,
                Received = l.QuantityReceived,
                Status = d.Statuses.FirstOrDefault(s => s.ID == l.Status)?.Display ?? string.Empty
            }).ToList());

    public class ListItem
    {
        public Guid ID { get; set; }
        public string ProductName { get; set; } = string.Empty;
        public decimal Quantity { get; set; }
        public decimal Received { get; set; }
        /// <summary>The status's Display text.</summary>
        public string Status { get; set; } = string.Empty;
    }
}

public class Consignment_Lot : Record
{
    public Guid DetailID { get; set; }
    public DateTime? HarvestDate { get; set; }
    public DateTime LastModified { get; set; }
    public Guid LastModifiedBy { get; set; }

    public void Save(User user) => Store.Save(d => d.ConsignmentLots, this);
}
