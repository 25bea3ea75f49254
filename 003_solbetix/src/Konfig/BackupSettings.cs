/*
 * Keeps four backup values (two timestamps, two strings) and stores them as a flat XML document
 * under a "backup" root, using the base class's load and save steps. Loading first resets every
 * field to its default and then overwrites only the values whose elements are present in the file.
 * Saving always writes all four elements back. Dates are stored as invariant-culture text, and
 * DateTime.MinValue is written as an empty element. Each property setter raises PropertyChanged
 * only when the value really changes, and that includes values set while loading.
 */
using System;
using System.Globalization;
using System.Xml.Linq;

namespace solbetix.Konfig;

public class BackupSettings : ConfigurationFile
{
    /// <summary>
    /// Path used by both Save and Load; it is set only by the constructor.
    /// </summary>
    private readonly string filename = null;
    public const string DefaultFilename = "backupsettings.xml";

    private DateTime lastBackupTime;
    private DateTime firstUse;
    private string lastBackupFromComputer;
    private string defaultBackupTarget;

    public BackupSettings(string filename)
    {
        this.filename = filename;
    }

    /// <summary>
    /// LoadFromFile calls this before reading, so a missing file or a missing element leaves these
    /// values in place.
    /// </summary>
    protected override void LoadDefaults()
    {
        lastBackupTime = DateTime.MinValue;
        lastBackupFromComputer = string.Empty;
        firstUse = DateTime.MinValue;
        defaultBackupTarget = string.Empty;
    }

    protected override void LoadContent(XDocument xml)
    {
        // Element on an XDocument finds only the root, so any other root name throws here, after
        // the defaults have already been applied.
        var root = xml.Element("backup");
        if (root == null)
        {
            throw new Exception("ungültiges XML in der Einstellungsdatei");
        }
        // Values are assigned through the properties, so each loaded value that differs from the
        // default raises PropertyChanged.
        retriveDate("LastBackupTime", x => LastBackupTime = x);
        retriveDate("FirstUse", x => FirstUse = x);
        retrive("LastBackupFromComputer", x => LastBackupFromComputer = x);
        retrive("DefaultBackupTarget", x => DefaultBackupTarget = x);

        // lokale Funktionen
        void retrive(string key, Action<string> setStringProp)
        {
            // A missing element returns early and keeps the default, while an empty element sets
            // an empty string.
            var value = root.Element(key)?.Value;
            if (value == null)
            {
                return;
            }
            setStringProp(value);
        }
        void retriveDate(string key, Action<DateTime> setBoolProp)
        {
            var value = root.Element(key)?.Value;
            if (value == null)
            {
                return;
            }
            // Empty text maps back to MinValue, matching SaveContent. Any other text is parsed
            // with the invariant culture and throws on an unparsable date.
            setBoolProp(string.IsNullOrEmpty(value) ? DateTime.MinValue : DateTime.Parse(value, CultureInfo.InvariantCulture));
        }
    }

    protected override XDocument SaveContent()
    {
        // MinValue is written as empty text so it reads back as MinValue. Null strings are written
        // as empty text and reload as an empty string, not null.
        return new XDocument(
            new XElement("backup",
                new XElement("LastBackupTime", LastBackupTime == DateTime.MinValue ? string.Empty : LastBackupTime.ToString(CultureInfo.InvariantCulture)),
                new XElement("FirstUse", FirstUse == DateTime.MinValue ? string.Empty : FirstUse.ToString(CultureInfo.InvariantCulture)),
                new XElement("LastBackupFromComputer", LastBackupFromComputer ?? string.Empty),
                new XElement("DefaultBackupTarget", DefaultBackupTarget ?? string.Empty)
            )
        );
    }

    public DateTime LastBackupTime
    {
        get
        {
            return lastBackupTime;
        }
        set
        {
            // With the equality guard, assigning the current value again raises no event.
            if (lastBackupTime == value)
            {
                return;
            }
            lastBackupTime = value;
            OnPropertyChanged(nameof(LastBackupTime));
        }
    }

    public DateTime FirstUse
    {
        get
        {
            return firstUse;
        }
        set
        {
            if (firstUse == value)
            {
                return;
            }
            firstUse = value;
            OnPropertyChanged(nameof(FirstUse));
        }
    }

    public string LastBackupFromComputer
    {
        get
        {
            return lastBackupFromComputer;
        }
        set
        {
            if (lastBackupFromComputer == value)
            {
                return;
            }
            lastBackupFromComputer = value;
            OnPropertyChanged(nameof(LastBackupFromComputer));
        }
    }

    public string DefaultBackupTarget
    {
        get
        {
            return defaultBackupTarget;
        }
        set
        {
            if (defaultBackupTarget == value)
            {
                return;
            }
            defaultBackupTarget = value;
            OnPropertyChanged(nameof(DefaultBackupTarget));
        }
    }

    public void Save()
    {
        SaveToFile(filename);
    }

    public void Load()
    {
        LoadFromFile(filename);
    }
}
