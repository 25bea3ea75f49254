/*
 * Reads the whole file once in the constructor into case-insensitive dictionaries of sections and
 * keys, so the getters only look values up. Lines before the first section header, comment lines
 * and lines without a key are ignored. A repeated key overwrites the earlier value, and a repeated
 * header continues the same section.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace solbetix.Util;

/// <summary>
/// Liest eine INI-Datei des Vorgängerprogramms ([Abschnitt], Schlüssel=Wert, Kommentare mit ';').
/// Abschnitte und Schlüssel ohne Rücksicht auf Groß-/Kleinschreibung; fehlt die Datei oder ein Wert,
/// gilt der Vorgabewert (wie bei GetPrivateProfileString).
/// </summary>
public class IniReader
{
    private readonly Dictionary<string, Dictionary<string, string>> abschnitte = new(StringComparer.OrdinalIgnoreCase);

    public IniReader(string file)
    {
        // Without a file every getter returns its default.
        if (!File.Exists(file)) return;

        Dictionary<string, string> abschnitt = null;
        // Die alten INI-Dateien sind ANSI-kodiert.
        foreach (var zeile in File.ReadAllLines(file, Encoding.Latin1))
        {
            var text = zeile.Trim();
            if (text.StartsWith('[') && text.EndsWith(']'))
            {
                var name = text[1..^1].Trim();
                if (!abschnitte.TryGetValue(name, out abschnitt))
                    abschnitte[name] = abschnitt = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }
            else if (abschnitt != null && !text.StartsWith(';') && text.IndexOf('=') is var pos and > 0)
            {
                // The key ends at the first '=', so "Pfad = C:\a=b" gives key "Pfad" and value
                // "C:\a=b"; a line starting with '=' has no key and is skipped.
                abschnitt[text[..pos].Trim()] = text[(pos + 1)..].Trim();
            }
        }
    }

    public IEnumerable<string> GetSections()
    {
        return abschnitte.Keys;
    }

    public string GetStringValue(string section, string key, string defaultValue)
    {
        return abschnitte.TryGetValue(section, out var abschnitt) && abschnitt.TryGetValue(key, out var wert) ? wert : defaultValue;
    }

    public int GetIntValue(string section, string key, int defaultValue)
    {
        // A non-numeric or missing value gives the default.
        return int.TryParse(GetStringValue(section, key, null), out var wert) ? wert : defaultValue;
    }

    public bool GetBoolValue(string section, string key, bool defaultValue)
    {
        // The words are compared in lower case, so "JA" counts as true; any other text gives the
        // default.
        return GetStringValue(section, key, null)?.ToLowerInvariant() switch
        {
            "1" or "true" or "ja" or "yes" => true,
            "0" or "false" or "nein" or "no" => false,
            _ => defaultValue,
        };
    }
}
