/*
 * Keeps column visibility in a dictionary keyed by property name, and each bool property reads and
 * writes its entry through Get and Set. LoadDefaults finds the keys by reflection over the bool
 * properties, so adding such a property also gives it a default, an XML element and load and save
 * handling. LoadContent and SaveContent map the same keys to child elements of a spalten root.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml.Linq;

namespace solbetix.Konfig;

/// <summary>
/// Which optional columns a patient search list shows (konfig\suche.xml for the quick search,
/// konfig\erwsuche.xml for the extended search). Every column is shown until the file says
/// otherwise. SuchListeKonfigViewModel sets the properties by name.
/// </summary>
public class SucheSpaltenSettings : ConfigurationFile
{
    private readonly string filename;
    /// <summary>
    /// Must hold a key for every bool property before any getter runs, because Get indexes it
    /// directly and would throw KeyNotFoundException; the constructor's LoadDefaults fills it.
    /// </summary>
    private readonly Dictionary<string, bool> spalten = new();

    public SucheSpaltenSettings(string filename)
    {
        this.filename = filename;
        LoadDefaults();
    }

    public bool Geburtsdatum { get => Get(); set => Set(value); }
    public bool Geschlecht { get => Get(); set => Set(value); }
    public bool Wohnort { get => Get(); set => Set(value); }
    public bool Kostenträger { get => Get(); set => Set(value); }
    public bool Versichertennummer { get => Get(); set => Set(value); }
    public bool Vertragstyp { get => Get(); set => Set(value); }
    public bool Erstanamnese { get => Get(); set => Set(value); }
    public bool LetzterBesuch { get => Get(); set => Set(value); }
    public bool LetztesEinlesedatum { get => Get(); set => Set(value); }
    public bool Betreuarzt { get => Get(); set => Set(value); }
    public bool RuhezeitAb { get => Get(); set => Set(value); }

    /// <summary>
    /// CallerMemberName supplies the calling property's name, so reading Wohnort looks up the key
    /// "Wohnort".
    /// </summary>
    private bool Get([CallerMemberName] string name = null) => spalten[name];

    private void Set(bool value, [CallerMemberName] string name = null)
    {
        if (spalten[name] == value) return;
        spalten[name] = value;
        // The notification names the changed column, so only bindings to that property refresh.
        OnPropertyChanged(name);
    }

    protected override void LoadDefaults()
    {
        // Reflects over the runtime type's public properties and shows every bool one by default.
        foreach (var property in GetType().GetProperties().Where(p => p.PropertyType == typeof(bool)))
            spalten[property.Name] = true;
    }

    protected override void LoadContent(XDocument xml)
    {
        var root = xml.Element("spalten") ?? throw new Exception("ungültiges XML in der Einstellungsdatei");
        // A missing or unreadable element keeps the default.
        foreach (var name in spalten.Keys.ToList())
        {
            // bool.TryParse ignores case and returns false for null, so a missing element or text
            // such as "ja" leaves the value unchanged.
            if (bool.TryParse(root.Element(name)?.Value, out var sichtbar))
                Set(sichtbar, name);
        }
    }

    protected override XDocument SaveContent()
    {
        // One child element per key, with its value written as "true" or "false".
        return new XDocument(new XElement("spalten", spalten.Select(s => new XElement(s.Key, s.Value))));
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
