/*
 * Holds one computer's settings in fields that the constructor fills with defaults and that
 * LoadContent then overwrites with whatever elements the file holds. Load and Save pass the
 * constructor's filename to the inherited LoadFromFile and SaveToFile. The overrides LoadDefaults,
 * LoadContent and SaveContent supply the starting values and the mapping between fields and XML
 * elements. Each property setter raises OnPropertyChanged only when the value really changes, so
 * rereading an unchanged file sends no notifications.
 */
using System;
using System.Xml.Linq;

namespace solbetix.Konfig;

/// <summary>
/// Settings of this computer's user, kept in the local settings folder (localsettings.xml): the
/// printing mode and the GDT import from another practice program.
/// </summary>
public class LocalSettings : ConfigurationFile
{
    public const string DefaultFilename = "localsettings.xml";

    /// <summary>
    /// Fixed at construction; Load and Save always read and write this one path.
    /// </summary>
    private readonly string filename;
    private bool legacyXpsPrinting;
    private bool gdtImportAktiv;
    private string gdtImportDirectory;
    private string gdtEmpfängerId;
    private string gdtSatzArt;
    private string gdtImportZeichensatz;

    /// <summary>
    /// Defaults are set here, so every property has a value even when Load is never called or the
    /// file lacks some elements.
    /// </summary>
    public LocalSettings(string filename)
    {
        this.filename = filename;
        LoadDefaults();
    }

    /// <summary>
    /// Writes the fields directly rather than through the properties, so setting the defaults
    /// raises no change notifications.
    /// </summary>
    protected override void LoadDefaults()
    {
        legacyXpsPrinting = false;
        gdtImportAktiv = false;
        gdtImportDirectory = string.Empty;
        gdtEmpfängerId = string.Empty;
        gdtSatzArt = string.Empty;
        gdtImportZeichensatz = "Windows-1252";
    }

    protected override void LoadContent(XDocument xml)
    {
        // A root element with any other name fails the whole load with an exception. Each value is
        // assigned through its property, so only settings that differ from the current ones raise
        // a notification.
        var root = xml.Element("localsettings") ?? throw new Exception("ungültiges XML in der Einstellungsdatei");
        // The explicit bool? conversion of XElement gives null for a missing element, and the ??
        // then keeps the current value; text that is not an XML boolean throws FormatException.
        LegacyXpsPrinting = (bool?)root.Element("LegacyXpsPrinting") ?? LegacyXpsPrinting;
        GdtImportAktiv = (bool?)root.Element("GdtImportAktiv") ?? GdtImportAktiv;
        // A missing element keeps the current value, but an empty element yields an empty string,
        // and that replaces the value.
        GdtImportDirectory = root.Element("GdtImportDirectory")?.Value ?? GdtImportDirectory;
        GdtEmpfängerId = root.Element("GdtEmpfaengerId")?.Value ?? GdtEmpfängerId;
        GdtSatzArt = root.Element("GdtSatzArt")?.Value ?? GdtSatzArt;
        GdtImportZeichensatz = root.Element("GdtImportZeichensatz")?.Value ?? GdtImportZeichensatz;
    }

    /// <summary>
    /// Always writes every element; null strings become empty elements, and booleans are written as
    /// "true" or "false", which LoadContent reads back.
    /// </summary>
    protected override XDocument SaveContent()
    {
        return new XDocument(
            new XElement("localsettings",
                new XElement("LegacyXpsPrinting", LegacyXpsPrinting),
                new XElement("GdtImportAktiv", GdtImportAktiv),
                new XElement("GdtImportDirectory", GdtImportDirectory ?? string.Empty),
                new XElement("GdtEmpfaengerId", GdtEmpfängerId ?? string.Empty),
                new XElement("GdtSatzArt", GdtSatzArt ?? string.Empty),
                new XElement("GdtImportZeichensatz", GdtImportZeichensatz ?? string.Empty)
            )
        );
    }

    /// <summary>
    /// Prints through an XPS file opened in the shell instead of the print dialog.
    /// </summary>
    public bool LegacyXpsPrinting
    {
        get => legacyXpsPrinting;
        // The equality check skips the notification when the value is unchanged.
        set { if (legacyXpsPrinting == value) return; legacyXpsPrinting = value; OnPropertyChanged(); }
    }

    public bool GdtImportAktiv
    {
        get => gdtImportAktiv;
        set { if (gdtImportAktiv == value) return; gdtImportAktiv = value; OnPropertyChanged(); }
    }

    public string GdtImportDirectory
    {
        get => gdtImportDirectory;
        // For strings, == compares the characters, so assigning an equal string raises no
        // notification.
        set { if (gdtImportDirectory == value) return; gdtImportDirectory = value; OnPropertyChanged(); }
    }

    public string GdtEmpfängerId
    {
        get => gdtEmpfängerId;
        set { if (gdtEmpfängerId == value) return; gdtEmpfängerId = value; OnPropertyChanged(); }
    }

    public string GdtSatzArt
    {
        get => gdtSatzArt;
        set { if (gdtSatzArt == value) return; gdtSatzArt = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// Encoding name of the GDT files, "ibm850" or "Windows-1252".
    /// </summary>
    public string GdtImportZeichensatz
    {
        get => gdtImportZeichensatz;
        set { if (gdtImportZeichensatz == value) return; gdtImportZeichensatz = value; OnPropertyChanged(); }
    }

    public void Load()
    {
        LoadFromFile(filename);
    }

    public void Save()
    {
        SaveToFile(filename);
    }
}
