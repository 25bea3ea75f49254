using System;
using System.Xml.Linq;

namespace solbetix.Konfig;

/// <summary>
/// Which card reader a computer uses, one file per computer in the settings folder: Modus "TI"
/// (the Konnektor, set up in konnektor-&lt;computer&gt;.xml), "CTAPI" (a CT-API driver from ctapi.xml
/// by its id, or "CUSTOM" with its own DLL) or empty (none).
/// </summary>
public class CardReaderSettings : ConfigurationFile
{
    private readonly string filename;

    private string modus;
    private string ctApiDriver;
    private string ctApiCustomDriverDll;
    private string ctApiCustomDriverName;
    private int ctApiModus;
    private int ctApiPort;

    /// <summary>
    /// Reads the file if it exists; otherwise the defaults stand (no card reader).
    /// </summary>
    public CardReaderSettings(string filename)
    {
        this.filename = filename;
        LoadFromFile(filename);
    }

    public static string GetFilenameForCurrentComputer()
    {
        return GetFilenameForComputer(Environment.MachineName);
    }

    /// <summary>
    /// Example: "PC01" gives "kartenleser-PC01.xml", a name without a directory.
    /// </summary>
    public static string GetFilenameForComputer(string computerName)
    {
        return "kartenleser-" + computerName + ".xml";
    }

    protected override void LoadDefaults()
    {
        modus = string.Empty;
        ctApiDriver = string.Empty;
        ctApiCustomDriverDll = string.Empty;
        ctApiCustomDriverName = string.Empty;
        ctApiModus = 0;
        ctApiPort = 0;
    }

    protected override void LoadContent(XDocument xml)
    {
        var root = xml.Element("kartenleser") ?? throw new Exception("ungültiges XML in der Einstellungsdatei");
        Modus = root.Element("Modus")?.Value ?? Modus;
        CtApiDriver = root.Element("CtApiDriver")?.Value ?? CtApiDriver;
        CtApiCustomDriverDll = root.Element("CtApiCustomDriverDll")?.Value ?? CtApiCustomDriverDll;
        CtApiCustomDriverName = root.Element("CtApiCustomDriverName")?.Value ?? CtApiCustomDriverName;
        CtApiModus = (int?)root.Element("CtApiModus") ?? CtApiModus;
        CtApiPort = (int?)root.Element("CtApiPort") ?? CtApiPort;
    }

    protected override XDocument SaveContent()
    {
        return new XDocument(
            new XElement("kartenleser",
                new XElement("Modus", Modus ?? string.Empty),
                new XElement("CtApiDriver", CtApiDriver ?? string.Empty),
                new XElement("CtApiCustomDriverDll", CtApiCustomDriverDll ?? string.Empty),
                new XElement("CtApiCustomDriverName", CtApiCustomDriverName ?? string.Empty),
                new XElement("CtApiModus", CtApiModus),
                new XElement("CtApiPort", CtApiPort)
            )
        );
    }

    public string Modus
    {
        get => modus;
        set { if (modus == value) return; modus = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// Id of the driver in ctapi.xml, or "CUSTOM" for the driver named by the next two settings.
    /// </summary>
    public string CtApiDriver
    {
        get => ctApiDriver;
        set { if (ctApiDriver == value) return; ctApiDriver = value; OnPropertyChanged(); }
    }

    public string CtApiCustomDriverDll
    {
        get => ctApiCustomDriverDll;
        set { if (ctApiCustomDriverDll == value) return; ctApiCustomDriverDll = value; OnPropertyChanged(); }
    }

    public string CtApiCustomDriverName
    {
        get => ctApiCustomDriverName;
        set { if (ctApiCustomDriverName == value) return; ctApiCustomDriverName = value; OnPropertyChanged(); }
    }

    public int CtApiModus
    {
        get => ctApiModus;
        set { if (ctApiModus == value) return; ctApiModus = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// 0 lets the driver find the port.
    /// </summary>
    public int CtApiPort
    {
        get => ctApiPort;
        set { if (ctApiPort == value) return; ctApiPort = value; OnPropertyChanged(); }
    }

    public void Save()
    {
        SaveToFile(filename);
    }
}
