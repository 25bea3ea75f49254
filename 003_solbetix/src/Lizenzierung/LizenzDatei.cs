using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace solbetix.Lizenzierung;

/// <summary>
/// Eine Lizenzdatei des Herstellers:
/// <c>&lt;Lizenzdatei&gt;&lt;FeatureLizenz|ZeitLizenz&gt;…&lt;/…&gt;&lt;Signatur&gt;Base64&lt;/Signatur&gt;&lt;/Lizenzdatei&gt;</c>.
/// Die Signatur (RSA, SHA-256, PKCS#1) gilt für das Inhaltselement ohne Formatierung.
/// </summary>
public static class LizenzDatei<T>
{
    /// <summary>
    /// Öffentlicher Schlüssel des Herstellers (PEM), mit dem jede Lizenzdatei signiert wird. Er gehört
    /// nicht zu diesen Quellen und wird hier nicht erzeugt; ohne ihn besteht keine Lizenzdatei die Prüfung.
    /// </summary>
    private static readonly string HerstellerSchlüssel = string.Empty;

    /// <summary>
    /// Lädt die Lizenz; wirft FileNotFoundException, wenn die Datei fehlt, und InvalidDataException,
    /// wenn sie nicht die erwartete Lizenz enthält, nicht signiert oder verändert ist.
    /// </summary>
    public static T Load(string file)
    {
        var root = XDocument.Load(file).Root;
        var inhalt = root?.Element(typeof(T).Name)
                     ?? throw new InvalidDataException($"Die Lizenzdatei enthält keine {typeof(T).Name}.");
        var signatur = root.Element("Signatur")?.Value;
        if (string.IsNullOrWhiteSpace(signatur))
            throw new InvalidDataException("Die Lizenzdatei ist nicht signiert.");

        if (!SignaturGültig(Encoding.UTF8.GetBytes(inhalt.ToString(SaveOptions.DisableFormatting)), signatur))
            throw new InvalidDataException("Die Lizenzdatei wurde verändert.");

        using var reader = inhalt.CreateReader();
        return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
    }

    private static bool SignaturGültig(byte[] inhalt, string signatur)
    {
        if (string.IsNullOrEmpty(HerstellerSchlüssel)) return false;

        try
        {
            using var rsa = RSA.Create();
            rsa.ImportFromPem(HerstellerSchlüssel);
            return rsa.VerifyData(inhalt, Convert.FromBase64String(signatur), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch (FormatException)
        {
            return false;
        }
    }
}
