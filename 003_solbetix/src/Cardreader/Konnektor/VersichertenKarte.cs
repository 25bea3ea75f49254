/*
 * Holds what was read from an insurance card of type EGK or KVK: the card's XML documents as
 * strings, a parsed check proof and, for KVK, a dictionary of card fields. IkNrVersNrErmitteln
 * derives VersNr and IkNr from these inputs: from the dictionary for KVK and from the PVD and AVD
 * XML otherwise. The inputs must therefore be filled before that call. The constructor only stamps
 * the read time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml.Linq;

namespace solbetix.Cardreader.Konnektor;

public class VersichertenKarte
{
    public enum KartenTyp
    {
        EGK,
        KVK
    }
    public class Pruefnachweis
    {
        public Pruefnachweis() { }
        public Pruefnachweis(string xml)
        {
            // For null or empty XML every property keeps its default, so string properties stay
            // null rather than empty.
            if (string.IsNullOrEmpty(xml)) return;
            var baseNs = (XNamespace)"http://ws.gematik.de/fa/vsdm/pnw/v1.0";
            var xdoc = XDocument.Parse(xml);
            var root = xdoc.Element(baseNs + "PN");
            var ts = root?.Element(baseNs + "TS");
            var e = root?.Element(baseNs + "E");
            var ec = root?.Element(baseNs + "EC");
            var pz = root?.Element(baseNs + "PZ");

            CdmVersion = root?.Attribute("CDM_VERSION")?.Value ?? string.Empty;
            // The timestamp must match yyyyMMddHHmmss exactly, otherwise ParseExact throws; a
            // missing or empty TS element gives DateTime.MinValue.
            Zeitpunkt = string.IsNullOrEmpty(ts?.Value) ? DateTime.MinValue : DateTime.ParseExact(ts.Value, "yyyyMMddHHmmss", CultureInfo.InvariantCulture);
            Status = e != null ? int.Parse(e.Value) : 0;
            ErrorCode = ec != null ? int.Parse(ec.Value) : 0;
            // The text lookup runs only for an error code above zero; zero or a missing EC leaves
            // the message empty.
            Fehlermeldung = ErrorCode > 0 ? KonnektorFehlercode.GetText(ErrorCode) : string.Empty;
            Pruefziffer = pz?.Value ?? string.Empty;
        }
        public string CdmVersion { get; set; }
        public DateTime Zeitpunkt { get; set; }

        public int Status { get; set; }
        public int ErrorCode { get; set; }
        public string Fehlermeldung { get; set; }

        public string Pruefziffer { get; set; }
    }
    public class KvkFeld
    {
        public string Feldkennung { get; set; }
        public string Wert { get; set; }
    }
    /// <summary>
    /// Each path segment is looked up in the root element's namespace, whether the VSD XML gives it
    /// as default namespace or with a prefix. A null root or any missing
    /// segment yields an empty string, and the found text is trimmed.
    /// </summary>
    private static string ReadXmlNode(XElement root, string path)
    {
        if (root is null) return string.Empty;
        var names = path.Split('/');
        var scan = root;
        foreach (var name in names)
        {
            // Every segment uses the root's namespace, so a child in a different namespace is not
            // found and yields an empty string.
            var el = scan.Element(XName.Get(name, root.Name.NamespaceName));
            if (el is null) return string.Empty;
            scan = el;
        }
        return scan.Value.Trim();
    }
    public VersichertenKarte()
    {
        // Local time, set once when the object is created.
        Datum = DateTime.Now;
    }
    /// <summary>
    /// Ermittelt aus den einzelnen Kartenfeldern die IK-Nummer und die Versichertenummer
    /// </summary>
    public void IkNrVersNrErmitteln()
    {
        if (CardType == KartenTyp.KVK)
        {
            // KvkFelder defaults to null, so it must be assigned before this call for a KVK card.
            // A missing key gives an empty string, not null.
            _ = KvkFelder.TryGetValue("82", out var v);
            VersNr = v ?? string.Empty;
            _ = KvkFelder.TryGetValue("81", out var i);
            IkNr = i ?? string.Empty;
        }
        else
        {
            // A null or empty AVD or PVD passes null to ReadXmlNode, which returns an empty
            // string; malformed XML makes XDocument.Parse throw.
            var padoc = string.IsNullOrEmpty(AVD) ? null : XDocument.Parse(AVD).Root!;
            var pvsdoc = string.IsNullOrEmpty(PVD) ? null : XDocument.Parse(PVD).Root!;

            VersNr = ReadXmlNode(pvsdoc, "Versicherter/Versicherten_ID");
            IkNr = ReadXmlNode(padoc, "Versicherter/Versicherungsschutz/Kostentraeger/AbrechnenderKostentraeger/Kostentraegerkennung");
            // Falls back to the general payer identifier when the billing payer element is missing
            // or empty.
            if (string.IsNullOrEmpty(IkNr))
            {
                IkNr = ReadXmlNode(padoc, "Versicherter/Versicherungsschutz/Kostentraeger/Kostentraegerkennung");
            }
        }

    }
    public string AVD { get; set; }
    public string GVD { get; set; }
    public string PVD { get; set; }
    public int Id { get; set; }

    public Pruefnachweis Pruefungsnachweis { get; set; }

    public KartenTyp CardType { get; set; }

    public Dictionary<string, string> KvkFelder { get; set; } = null;

    public DateTime Datum { get; set; }
    public string VersNr { get; set; }
    public string IkNr { get; set; }
    public string ICCSN { get; set; }
}
