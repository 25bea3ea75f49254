/*
 * Builds the addr element from Strasse, Hausnummer, Plz and Ort as STR, HNR, ZIP and CTY children,
 * which are always written; CreateNode turns null into an empty V.
 */
using System.Xml.Linq;

namespace solbetix.Sciphox
{
    public class Adresse : SciphoxElement
    {
        public override XElement GetContent()
        {
            var ele = new XElement(LevelOne.DefaultNs + "addr");
            ele.Add(CreateNode("STR", Strasse));
            ele.Add(CreateNode("HNR", Hausnummer));
            ele.Add(CreateNode("ZIP", Plz));
            ele.Add(CreateNode("CTY", Ort));
            return ele;
        }

        public string Ort { get; set; }
        public string Plz { get; set; }
        public string Hausnummer { get; set; }
        public string Strasse { get; set; }

    }
}
