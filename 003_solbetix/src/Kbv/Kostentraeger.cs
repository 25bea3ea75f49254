using System.Collections.Generic;

namespace solbetix.Kbv
{
    /// <summary>
    /// An insurer entry of the KBV insurer master file (SDKT), identified by its VKNR.
    /// </summary>
    public class Kostenträger
    {
        public string VKNR { get; set; }
        public string Name { get; set; }
        public string KurzName { get; set; }

        /// <summary>
        /// The IK marked for billing, else the first IK of the entry.
        /// </summary>
        public string AbrechIk { get; set; }

        public List<Institutionskennzeichen> IkListe { get; } = new List<Institutionskennzeichen>();

        public bool Fusioniert { get; set; }
        public bool Aufgelöst { get; set; }

        /// <summary>
        /// VKNR of the insurer that took over a merged one.
        /// </summary>
        public string AufnehmenderKostenträger { get; set; }

        /// <summary>
        /// Print names by billing area (KTAB), e.g. "00" for the primary area.
        /// </summary>
        public Dictionary<string, string> Bedruckungsnamen { get; } = new Dictionary<string, string>();

        /// <summary>
        /// Falls back to KurzName when the billing area has no print name.
        /// </summary>
        public string GetBedruckungsname(string ktab)
        {
            return Bedruckungsnamen.TryGetValue(ktab, out var name) ? name : KurzName;
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
