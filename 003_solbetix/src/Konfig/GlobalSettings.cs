using System;
using System.Xml.Linq;

namespace solbetix.Konfig;

/// <summary>
/// Settings of the whole practice, kept in the install's konfig folder (settings.xml) and so shared
/// by every computer.
/// </summary>
public class GlobalSettings : ConfigurationFile
{
    public const string DefaultFilename = "settings.xml";

    private readonly string filename;
    private string abrechnungsPortalUrl;
    private bool icdNotationsKennzeichenErgänzenInAbrechnung;

    public GlobalSettings(string filename)
    {
        this.filename = filename;
        LoadDefaults();
    }

    protected override void LoadDefaults()
    {
        abrechnungsPortalUrl = string.Empty;
        icdNotationsKennzeichenErgänzenInAbrechnung = true;
    }

    protected override void LoadContent(XDocument xml)
    {
        var root = xml.Element("settings") ?? throw new Exception("ungültiges XML in der Einstellungsdatei");
        AbrechnungsPortalUrl = root.Element("AbrechnungsPortalUrl")?.Value ?? AbrechnungsPortalUrl;
        IcdNotationsKennzeichenErgänzenInAbrechnung = (bool?)root.Element("IcdNotationsKennzeichenErgaenzenInAbrechnung") ?? IcdNotationsKennzeichenErgänzenInAbrechnung;
    }

    protected override XDocument SaveContent()
    {
        return new XDocument(
            new XElement("settings",
                new XElement("AbrechnungsPortalUrl", AbrechnungsPortalUrl ?? string.Empty),
                new XElement("IcdNotationsKennzeichenErgaenzenInAbrechnung", IcdNotationsKennzeichenErgänzenInAbrechnung)
            )
        );
    }

    /// <summary>
    /// Web address of the billing portal to which the billing files are uploaded.
    /// </summary>
    public string AbrechnungsPortalUrl
    {
        get => abrechnungsPortalUrl;
        set { if (abrechnungsPortalUrl == value) return; abrechnungsPortalUrl = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// Default for adding the ICD notation marker to the diagnoses of a billing file.
    /// </summary>
    public bool IcdNotationsKennzeichenErgänzenInAbrechnung
    {
        get => icdNotationsKennzeichenErgänzenInAbrechnung;
        set { if (icdNotationsKennzeichenErgänzenInAbrechnung == value) return; icdNotationsKennzeichenErgänzenInAbrechnung = value; OnPropertyChanged(); }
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
