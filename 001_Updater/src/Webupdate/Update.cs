/*
 * Models one update entry with a version range, flags, module name, description, validity date and
 * download URLs, and raises change notifications for data binding. FromXml and AsXml convert
 * between an instance and an "update" element. LoadUpdatesFromFile and SaveUpdatesToFile read and
 * write a list of these under an "updates" root. Clone uses the same XML round trip to build an
 * independent copy.
 */
namespace Updater.Webupdate;

using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml;
using System.Xml.Linq;

public class Update : INotifyPropertyChanged
{
    private Guid id;

    private string minVersion;

    private string maxVersion;

    private int flags;

    private string modulName;

    private string beschreibung;

    private DateTime gueltigAb;

    /// <summary>
    /// The version bounds stay null here and are only filled by FromXml or the setters.
    /// </summary>
    public Update()
    {
        this.id          = Guid.NewGuid();
        this.modulName   = string.Empty;
        this.beschreibung= string.Empty;
        this.gueltigAb   = DateTime.Now;
        this.DownloadUrls = [];
    }

    /// <summary>
    /// Copies through AsXml and FromXml, so the copy gets its own URL collection and no event
    /// subscribers, and GueltigAb keeps only its date part.
    /// </summary>
    public Update Clone()
    {
        return FromXml(this.AsXml());
    }

    public bool IsVersionMatch(string currentVersion)
    {
        Version                           cv    = new Version(currentVersion);
        Version                           minv  = new Version(this.minVersion);
        Version                           maxv  = new Version(this.maxVersion);

        if (cv < minv)
            return false;

        return cv <= maxv;
    }

    /// <summary>
    /// A missing file gives an empty list rather than an error.
    /// </summary>
    public static IEnumerable<Update> LoadUpdatesFromFile(string filename)
    {
        List<Update>                      updates = [];

        if (File.Exists(filename))
        {
            XDocument updateDocument = XDocument.Load(filename);

            if (updateDocument.Root?.Name.LocalName != "updates")
            {
                throw new XmlException("Falsches Dateiformat (Updates)");
            }

            // Every child of the root goes to FromXml, so any element not named "update" throws
            // there.
            updates.AddRange(updateDocument.Root.Elements().Select(FromXml));
        }

        return updates;
    }

    public static void SaveUpdatesToFile(IEnumerable<Update> updates, string filename)
    {
        XDocument                         updateDocument = new(
            new XElement("updates",
                         updates.Select(u => u.AsXml())));

        updateDocument.Save(filename);
    }


    #region XML conversion

    public static Update FromXml(XElement xml)
    {
        Update                            update = new();

        // Only the local name is checked, so an XML namespace on the element is ignored.
        if (!xml.Name.LocalName.Equals("update"))
        {
            throw new ArgumentException("falsches XML-Element");
        }

        // The id attribute and the beschreibung element are required, and a missing one throws.
        // All other attributes fall back to the defaults shown, and the default range covers every
        // version.
        update.id           = Guid.Parse(xml.Attribute("id")!.Value);
        update.minVersion   = xml.Attribute("minversion")?.Value ?? "0.0.0.0";
        update.maxVersion   = xml.Attribute("maxversion")?.Value ?? "9999.9999.9999.9999";
        update.flags        = int. Parse(xml.Attribute("flags")?.Value ?? "0");
        update.modulName    = xml.Attribute("modul")?   .Value   ?? "";
        // Parsed with the invariant culture to match AsXml, which writes the date in the invariant
        // short date form.
        update.gueltigAb    = DateTime.Parse(xml.Attribute("date")?.Value  ?? "01.01.2020", CultureInfo.InvariantCulture);
        update.beschreibung = xml.Element("beschreibung")!.Value ?? "";

        foreach (XElement url in xml.Elements("download"))
        {
            update.DownloadUrls.Add(url.Value);
        }

        return update;
    }

    public XElement AsXml()
    {
        return new(
            "update",
            new XAttribute("id",            this.Id.ToString()),
            new XAttribute("minversion",    this.minVersion),
            new XAttribute("maxversion",    this.maxVersion),
            new XAttribute("flags",         this.flags),
            new XAttribute("date",          this.gueltigAb.ToString("d", CultureInfo.InvariantCulture)),
            new XAttribute("modul",         this.modulName),
            new XElement(  "beschreibung",  this.beschreibung),
            from s in this.DownloadUrls
                select new XElement("download", s)
            );
    }
    #endregion XML conversion

    #region Property implementation

    /// <summary>
    /// Each setter raises PropertyChanged only when the value actually changes.
    /// </summary>
    public Guid Id
    {
        get => this.id;
        set
        {
            if (this.id != value)
            {
                this.id = value;
                this.OnPropertyChanged(nameof(this.Id));
            }
        }
    }

    public string MinVersion
    {
        get => this.minVersion;
        set
        {
            if (this.minVersion == value)
                return;

            this.minVersion = value;
            this.OnPropertyChanged(nameof(this.MinVersion));
        }
    }

    public string MaxVersion
    {
        get => this.maxVersion;
        set
        {
            if (this.maxVersion == value)
                return;

            this.maxVersion = value;
            this.OnPropertyChanged(nameof(this.MaxVersion));
        }
    }

    public int Flags
    {
        get => this.flags;
        set
        {
            if (this.flags != value)
            {
                this.flags = value;
                this.OnPropertyChanged(nameof(this.Flags));
            }
        }
    }

    public string ModulName
    {
        get => this.modulName;
        set
        {
            if (this.modulName != value)
            {
                this.modulName = value;
                this.OnPropertyChanged(nameof(this.ModulName));
            }
        }
    }

    public string Beschreibung
    {
        get => this.beschreibung;
        set
        {
            if (this.beschreibung != value)
            {
                this.beschreibung = value;
                this.OnPropertyChanged(nameof(this.Beschreibung));
            }
        }
    }

    /// <summary>
    /// The setter is private, but the collection is mutable. Adding or removing URLs raises its own
    /// CollectionChanged event, not PropertyChanged.
    /// </summary>
    public ObservableCollection<string> DownloadUrls
    {
        get;
        private set;
    }

    public DateTime GueltigAb
    {
        get => this.gueltigAb;
        set
        {
            if (this.gueltigAb != value)
            {
                this.gueltigAb = value;
                this.OnPropertyChanged(nameof(this.GueltigAb));
            }
        }
    }

    #endregion Property implementation

    #region Property notification

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Callers pass nameof explicitly. CallerMemberName only applies when no name is passed.
    /// </summary>
    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
    #endregion Property notification
}
