/*
 * Holds the connector connection settings, raises change notifications when they change, and
 * stores them as a flat XML file. Each property setter ignores a value equal to the stored one,
 * may normalise the new value, stores it and raises PropertyChanged. The constructor sets defaults
 * and loads the file if it exists. Load and Save both go through the public properties or their
 * fields, so the element names and value formats in the two methods must stay matched. ConfigFile
 * remembers the path that Load() and Save() use.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using JetBrains.Annotations;

namespace solbetix.Cardreader.Konnektor;

public class KonnektorKonfiguration : INotifyPropertyChanged
{
    #region Inner Namespaces

    /// <summary>
    /// Save writes these numeric values as integers and Load casts them back, so renumbering a
    /// member changes what existing files mean.
    /// </summary>
    public enum OnlineCheckMode
    {
        [Description("Beim ersten Besuch im Quartal")]
        First = 0,

        [Description("Immer")]
        Always = 1,

        [Description("Nie")]
        Never = 2,

        [Description("Nachfragen")]
        User = 3,
    }

    #endregion Inner Namespaces

    #region INotifyPropertyChanged

    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// Callers that leave out the name get the calling property's name through CallerMemberName.
    /// </summary>
    [NotifyPropertyChangedInvocator]
    protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    #endregion INotifyPropertyChanged

    public const string DefaultUrl = "https://192.168.1.100/connector.sds";

    private string konnektorUrl;
    private string clientSystemId;
    private string mandantId;
    private string workplaceId;
    private string userId;
    private string ctId;
    private string prefSMCBICCSN;
    private OnlineCheckMode onlineCheck;
    private string authUsername;
    private KonnektorAuthMode authentication;
    private string authPassword;
    private string authCertificateFile;
    private string authCertificatePassword;
    private bool enableDebugLog;
    private bool pinStatusNichtPruefen;

    public string PrefSMCBICCSN
    {
        get { return prefSMCBICCSN; }
        set
        {
            // Comparison is ordinal and case-sensitive, so a value differing only in case still
            // raises the event.
            if (prefSMCBICCSN == value) return;
            prefSMCBICCSN = value;
            OnPropertyChanged("PrefSMCBICCSN");
        }
    }

    public string KonnektorUrl
    {
        get { return konnektorUrl; }
        set
        {
            if (konnektorUrl == value) return;
            konnektorUrl = value;
            // Only a bare IP address is expanded; a host name or full URL is stored as given. The
            // equality check above compares against the already expanded value, so assigning the
            // same bare address again still sets the field and raises the event again.
            if (!string.IsNullOrWhiteSpace(value) && IPAddress.TryParse(value, out _))
            {
                //Wurde eine IP angegeben, den Rest ergänzen.
                konnektorUrl = "https://" + value + "/connector.sds";
            }
            OnPropertyChanged("KonnektorUrl");
        }
    }
    public string ClientSystemId
    {
        get { return clientSystemId; }
        set
        {
            if (clientSystemId == value) return;
            // Trimming happens after the equality check, so a value that differs only by
            // surrounding spaces still raises PropertyChanged even though the stored text ends up
            // the same.
            clientSystemId = value?.Trim();
            OnPropertyChanged();
        }
    }
    public string MandantId
    {
        get { return mandantId; }
        set
        {
            if (value == mandantId) return;
            mandantId = value?.Trim();
            OnPropertyChanged();
        }
    }
    public string WorkplaceId
    {
        get { return workplaceId; }
        set
        {
            if (value == workplaceId) return;
            workplaceId = value?.Trim();
            OnPropertyChanged();
        }
    }
    public string UserId
    {
        get { return userId; }
        set
        {
            if (value == userId) return;
            userId = value;
            OnPropertyChanged();
        }
    }

    public OnlineCheckMode OnlineCheck
    {
        get { return onlineCheck; }
        set
        {
            if (onlineCheck == value) return;
            onlineCheck = value;
            OnPropertyChanged();
        }
    }

    public string CtId
    {
        get { return ctId; }
        set
        {
            if (value == ctId) return;
            ctId = value;
            OnPropertyChanged();
        }
    }

    public string AuthUsername
    {
        get { return authUsername; }
        set
        {
            if (authUsername == value) return;
            authUsername = value;
            OnPropertyChanged();
        }
    }

    public KonnektorAuthMode Authentication
    {
        get { return authentication; }
        set
        {
            if (authentication == value) return;
            authentication = value;
            OnPropertyChanged();
        }
    }

    public string AuthPassword
    {
        get { return authPassword; }
        set
        {
            if (authPassword == value) return;
            authPassword = value;
            OnPropertyChanged();
        }
    }

    public string AuthCertificateFile
    {
        get { return authCertificateFile; }
        set
        {
            if (authCertificateFile == value) return;
            authCertificateFile = value;
            OnPropertyChanged();
        }
    }
    public string AuthCertificatePassword
    {
        get { return authCertificatePassword; }
        set
        {
            if (authCertificatePassword == value) return;
            authCertificatePassword = value;
            OnPropertyChanged();
        }
    }

    public bool EnableDebugLog
    {
        get { return enableDebugLog; }
        set
        {
            if (enableDebugLog == value) return;
            enableDebugLog = value;
            OnPropertyChanged();
        }
    }

    public bool PinStatusNichtPruefen
    {
        get { return pinStatusNichtPruefen; }
        set
        {
            if (value == pinStatusNichtPruefen) return;
            pinStatusNichtPruefen = value;
            OnPropertyChanged();
        }
    }

    #region Config File I/O

    /// <summary>
    /// Copies every setting through the property setters, so each field that changes raises its own
    /// PropertyChanged event and the setters' trimming and URL expansion apply again. ConfigFile is
    /// not copied.
    /// </summary>
    public void Assign(KonnektorKonfiguration k)
    {
        KonnektorUrl = k.KonnektorUrl;
        ClientSystemId = k.ClientSystemId;
        MandantId = k.MandantId;
        WorkplaceId = k.WorkplaceId;
        UserId = k.UserId;
        CtId = k.CtId;
        OnlineCheck = k.OnlineCheck;
        AuthPassword = k.AuthPassword;
        AuthUsername = k.AuthUsername;
        PrefSMCBICCSN = k.PrefSMCBICCSN;
        AuthCertificateFile = k.AuthCertificateFile;
        Authentication = k.Authentication;
        AuthCertificatePassword = k.AuthCertificatePassword;
        EnableDebugLog = k.EnableDebugLog;
        PinStatusNichtPruefen = k.PinStatusNichtPruefen;

    }
    /// <summary>
    /// The defaults set here only last when no file exists, because Load replaces every property,
    /// including setting KonnektorUrl to an empty string if the file has no konnektor element.
    /// </summary>
    public KonnektorKonfiguration(string filename)
    {
        OnlineCheck = OnlineCheckMode.Never;
        Authentication = KonnektorAuthMode.None;
        konnektorUrl = DefaultUrl;
        onlineCheck = OnlineCheckMode.Never;
        // ConfigFile must be set before Load(), which reads from it.
        ConfigFile = filename;
        if (File.Exists(filename))
        {
            Load();
        }
    }
    /// <summary>
    /// Lädt die Konfiguration aus einer angegebenen Datei
    /// </summary>
    /// <param name="filename"></param>
    public void Load(string filename)
    {
        // Later calls to Load() and Save() use this new path too.
        ConfigFile = filename;
        Load();
    }
    public void Load()
    {
        // Throws if the file is missing or is not valid XML; unlike the constructor, no existence
        // check is made here.
        XDocument d = XDocument.Load(ConfigFile);
        // If the root element is not named konfig, root is null and every property falls back to
        // its empty or zero default.
        XElement root = d.Element("konfig");
        KonnektorUrl = root?.Element("konnektor")?.Attribute("url")?.Value ?? string.Empty;
        ClientSystemId = root?.Element("clientsystemid")?.Attribute("value")?.Value ?? string.Empty;
        MandantId = root?.Element("mandantid")?.Attribute("value")?.Value ?? string.Empty;
        WorkplaceId = root?.Element("workplaceid")?.Attribute("value")?.Value ?? string.Empty;
        UserId = root?.Element("userid")?.Attribute("value")?.Value ?? string.Empty;
        CtId = root?.Element("ctid")?.Attribute("value")?.Value ?? string.Empty;
        // A missing onlinemode element gives 0, which is First, not the Never set by the
        // constructor.
        var ocs = root?.Element("onlinemode")?.Attribute("value")?.Value ?? "0";
        // int.Parse throws on non-numeric text. The cast below does not check the range, so a
        // number such as 7 gives an OnlineCheckMode with no named member.
        int ocsi = int.Parse(ocs);
        OnlineCheck = (OnlineCheckMode)ocsi;
        AuthUsername = root?.Element("authuser")?.Attribute("value")?.Value ?? string.Empty;
        AuthPassword = root?.Element("authpassword")?.Attribute("value")?.Value ?? string.Empty;
        PrefSMCBICCSN = root?.Element("prefsmcb")?.Attribute("value")?.Value ?? string.Empty;
        AuthCertificateFile = root?.Element("authcert")?.Attribute("value")?.Value ?? string.Empty;
        var auths = root?.Element("authmode")?.Attribute("value")?.Value ?? "0";
        int authi = int.Parse(auths);
        Authentication = (KonnektorAuthMode)authi;
        AuthCertificatePassword = root?.Element("authcertpw")?.Attribute("value")?.Value ?? string.Empty;
        // Only the exact lowercase text true enables the flag; True, 1 or a missing element all
        // give false. Save writes exactly true or false to match.
        EnableDebugLog = root?.Element("enableDebugLog")?.Attribute("value")?.Value == "true";
        PinStatusNichtPruefen = root?.Element("pinStatusNichtPruefen")?.Attribute("value")?.Value == "true";
    }
    public void Save()
    {
        // Writes to the path last given to the constructor or Load(string).
        Save(ConfigFile);
    }
    /// <summary>
    /// Null strings are written as empty attributes and enums as their integer values, so a saved
    /// file reads back through Load without nulls. This overload does not change ConfigFile. The
    /// file is overwritten completely.
    /// </summary>
    public void Save(string filename)
    {
        XDocument d = new XDocument(
            new XElement("konfig",
                new XElement("konnektor",
                    new XAttribute("url", KonnektorUrl ?? string.Empty)),
                new XElement("clientsystemid", new XAttribute("value", ClientSystemId ?? string.Empty)),
                new XElement("mandantid", new XAttribute("value", MandantId??string.Empty)),
                new XElement("workplaceid", new XAttribute("value", WorkplaceId??string.Empty)),
                new XElement("userid", new XAttribute("value", UserId??string.Empty)),
                new XElement("ctid", new XAttribute("value", CtId??string.Empty)),
                new XElement("onlinemode", new XAttribute("value", (int)OnlineCheck)),
                new XElement("authuser", new XAttribute("value", AuthUsername??string.Empty)),
                new XElement("authpassword", new XAttribute("value", AuthPassword??string.Empty)),
                new XElement("prefsmcb", new XAttribute("value", PrefSMCBICCSN??string.Empty)),
                new XElement("authmode", new XAttribute("value", (int)Authentication)),
                new XElement("authcert", new XAttribute("value", AuthCertificateFile??string.Empty)),
                new XElement("authcertpw", new XAttribute("value", AuthCertificatePassword??string.Empty)),
                new XElement("enableDebugLog", new XAttribute("value", enableDebugLog?"true":"false")),
                new XElement("pinStatusNichtPruefen", new XAttribute("value", pinStatusNichtPruefen?"true":"false"))
            )
        );
        d.Save(filename);
    }

    public static string GetDefaultFileName()
    {
        return GetDefaultFileName(Environment.MachineName);
    }
    public static string GetDefaultFileName(string computerName)
    {
        // For a machine named PC01 this gives konnektor-PC01.xml. The name has no directory, so a
        // relative path like this is resolved against the current working directory.
        return "konnektor-" + computerName + ".xml";
    }

    #endregion Config File I/O
    public string ConfigFile { get; private set; }
}
