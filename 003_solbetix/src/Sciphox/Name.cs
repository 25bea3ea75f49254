/*
 * Builds person_name with an nm child. GIV and FAM are always present, and a PFX title marked
 * QUAL=AC is added only when Titel is non-empty. PersonArzt and PersonPatient both use this class.
 */
using System.Xml.Linq;

namespace solbetix.Sciphox
{
    public class Name : SciphoxElement
    {
        public override XElement GetContent()
        {
            var ele = new XElement(LevelOne.DefaultNs + "person_name");

            var nm = new XElement(LevelOne.DefaultNs + "nm");
            nm.Add(CreateNode("GIV", Vorname));
            nm.Add(CreateNode("FAM", Nachname));
            if (!string.IsNullOrEmpty(Titel))
            {
                var titelNode = CreateNode("PFX", Titel);
                titelNode.Add(new XAttribute("QUAL", "AC"));
                nm.Add(titelNode);
            }

            ele.Add(nm);
            return ele;
        }

        public string Nachname { get; set; }
        public string Vorname { get; set; }
        public string Titel { get; set; }
    }
}
