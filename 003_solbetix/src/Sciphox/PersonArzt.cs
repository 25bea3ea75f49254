/*
 * Builds the person element that ProviderArzt wraps. It writes the id and bsnr identifiers, then
 * the Name and Adresse subtrees, then optional telecom entries. Name and Adresse are created once
 * and also registered in Children, but GetContent reads them directly.
 */
using System.Xml.Linq;

namespace solbetix.Sciphox
{
    public class PersonArzt : SciphoxElement
    {
        public PersonArzt()
        {
            Name = new Name();
            Adresse = new Adresse();
            Children.Add(Name);
            Children.Add(Adresse);
        }

        public override XElement GetContent()
        {
            var ele = new XElement(LevelOne.DefaultNs + "person");
            // Lanr and Bsnr must be non-null, because XAttribute throws on a null value.
            ele.Add(new XElement(LevelOne.DefaultNs + "id",
                new XAttribute("RT", "Vertragsarztnummer"),
                new XAttribute("EX", Lanr)));
            ele.Add(new XElement(LevelOne.DefaultNs + "bsnr",
                new XAttribute("RT", "BSNR"),
                new XAttribute("EX", Bsnr)));
            ele.Add(Name.GetContent());
            ele.Add(Adresse.GetContent());
            // A telecom entry is written only for a non-empty value, in the fixed order fax,
            // phone, e-mail, each with its URI scheme prefix. For example, Telefon 123 becomes
            // V=tel:123.
            if (!string.IsNullOrEmpty(Telefax))
            {
                ele.Add(new XElement(LevelOne.DefaultNs + "telecom",
                    new XAttribute("V", "fax:" + Telefax),
                    new XAttribute("USE", "WP")));
            }
            if (!string.IsNullOrEmpty(Telefon))
            {
                ele.Add(new XElement(LevelOne.DefaultNs + "telecom",
                    new XAttribute("V", "tel:" + Telefon),
                    new XAttribute("USE", "WP")));
            }
            if (!string.IsNullOrEmpty(Email))
            {
                ele.Add(new XElement(LevelOne.DefaultNs + "telecom",
                    new XAttribute("V", "mailto:" + Email),
                    new XAttribute("USE", "WP")));
            }
            return ele;
        }

        public string Lanr { get; set; }
        public string Bsnr { get; set; }
        public Name Name { get; }
        public Adresse Adresse { get; }
        public string Telefon { get; set; }
        public string Telefax { get; set; }
        public string Email { get; set; }
    }
}
