namespace solbetix.Cardreader.Konnektor;

/// <summary>
/// Describes one terminal reported by the connector.
/// </summary>
public class KonnektorCardTerminal
{
    public string CtId { get; set; }

    public string IPAddresse { get; set; }

    public string Name { get; set; }

    public string Slots { get; set; }

    public bool Connected { get; set; }

    /// <summary>
    /// ProductCode (zum Anzeigen)
    /// </summary>
    public string ProductCode { get; set; }

    /// <summary>
    /// ProductVendorID (zum Konnektor-Treiber suchen)
    /// </summary>
    public string ProductVendorID { get; set; }

    /// <summary>
    /// ProductVersion (Diagnose)
    /// </summary>
    public string ProductVersion { get; set; }

    /// <summary>
    /// ProductType (Diagnose)
    /// </summary>
    public string ProductType { get; set; }

    /// <summary>
    /// ProductTypeVersion (Diagnose)
    /// </summary>
    public string ProductTypeVersion { get; set; }

    /// <summary>
    /// ProductName
    /// </summary>
    public string ProductName { get; set; }

    /// <summary>
    /// ProductVendorName
    /// </summary>
    public string ProductVendorName { get; set; }

    /// <summary>
    /// Produces e.g. "Desk (ProductName) ID=CT1", leaving out each empty part; a null Name still
    /// yields the suffixes.
    /// </summary>
    public override string ToString()
    {
        var Result = Name;
        if (!string.IsNullOrEmpty(ProductName))
        {
            Result += " (" + ProductName + ")";
        }
        if (!string.IsNullOrEmpty(CtId))
        {
            Result += " ID=" + CtId;
        }
        return Result;
    }
}
