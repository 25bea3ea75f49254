/*
 * Base class for XML-backed settings. Subclasses supply defaults, parsing and serialization, and
 * this class runs them in order for file load and save and raises change notifications.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Xml.Linq;

namespace solbetix.Konfig;

public abstract class ConfigurationFile : INotifyPropertyChanged
{
    protected abstract void LoadDefaults();
    protected abstract void LoadContent(XDocument xml);
    protected abstract XDocument SaveContent();

    protected void SaveToFile(string filename)
    {
        var xml = SaveContent();
        xml.Save(filename);
    }

    protected void LoadFromFile(string filename)
    {
        // Defaults come first so that a missing file, or elements the subclass skips, still leave
        // defined values.
        LoadDefaults();

        if (!File.Exists(filename)) return;

        // Opened read-only with FileShare.Read; the using declaration closes the stream when the
        // method returns.
        using var stream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read);
        var xml = XDocument.Load(stream);
        LoadContent(xml);
    }

    public event PropertyChangedEventHandler PropertyChanged;

    protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
