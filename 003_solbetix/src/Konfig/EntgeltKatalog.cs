using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml.Linq;

namespace solbetix.Konfig;

/// <summary>
/// Fees per contract from konfig\entgelt.xml for the statistics' fee estimate: a root element
/// with one vertrag element per contract (attribute kuerzel). A contract either has a flat fee
/// per case (attributes pauschale and pauschaleVertretung) or leistung elements with gnr, betrag
/// and optionally vertretung (the fee when billed as a substitute, else betrag). Amounts are in
/// euros with a decimal point. A missing file gives an empty catalogue.
/// </summary>
public class EntgeltKatalog
{
    private readonly Dictionary<string, Vertrag> verträge = new Dictionary<string, Vertrag>();

    public EntgeltKatalog(string filename)
    {
        if (!File.Exists(filename)) return;

        using var stream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read);
        foreach (var ele in XDocument.Load(stream).Root!.Elements("vertrag"))
        {
            var vertrag = new Vertrag(ele);
            verträge[vertrag.Kürzel] = vertrag;
        }
    }

    /// <summary>
    /// Null when the catalogue has no entry for the contract.
    /// </summary>
    public Vertrag GetVertrag(string vertragsKürzel)
    {
        return vertragsKürzel != null && verträge.TryGetValue(vertragsKürzel, out var vertrag) ? vertrag : null;
    }

    public class Vertrag
    {
        private readonly Dictionary<string, (decimal Betrag, decimal Vertretung)> entgelte = new Dictionary<string, (decimal, decimal)>();

        internal Vertrag(XElement ele)
        {
            Kürzel = (string)ele.Attribute("kuerzel");
            HatPauschale = ele.Attribute("pauschale") != null;
            Pauschale = Betrag(ele.Attribute("pauschale"));
            PauschaleVertretung = Betrag(ele.Attribute("pauschaleVertretung") ?? ele.Attribute("pauschale"));
            foreach (var leistung in ele.Elements("leistung"))
            {
                entgelte[(string)leistung.Attribute("gnr")] = (Betrag(leistung.Attribute("betrag")),
                    Betrag(leistung.Attribute("vertretung") ?? leistung.Attribute("betrag")));
            }
        }

        private static decimal Betrag(XAttribute attribute)
        {
            return attribute == null ? 0m : decimal.Parse(attribute.Value, CultureInfo.InvariantCulture);
        }

        public string Kürzel { get; }
        public bool HatPauschale { get; }
        public decimal Pauschale { get; }
        public decimal PauschaleVertretung { get; }

        /// <summary>
        /// 0 for a code the contract does not list.
        /// </summary>
        public decimal GetEntgelt(string gnr, bool vertretung)
        {
            if (gnr == null || !entgelte.TryGetValue(gnr, out var entgelt)) return 0m;
            return vertretung ? entgelt.Vertretung : entgelt.Betrag;
        }
    }
}
