/*
 * Builds the person element for Patient: an id whose EX and RT come from IdEx and IdRt, followed
 * by the Name and Adresse subtrees. Unlike PersonArzt, it does not register these in Children.
 */
using System.Xml.Linq;

namespace solbetix.Sciphox
{
    public class PersonPatient : SciphoxElement
    {
        public PersonPatient()
        {
            Name = new Name();
            Adresse = new Adresse();
        }

        public string IdEx { get; set; }
        public string IdRt { get; set; }
        public Name Name { get; }
        public Adresse Adresse { get; }

        public override XElement GetContent()
        {
            var ele = new XElement(LevelOne.DefaultNs + "person");
            ele.Add(new XElement(LevelOne.DefaultNs + "id",
                new XAttribute("EX", IdEx),
                new XAttribute("RT", IdRt)));
            ele.Add(Name.GetContent());
            ele.Add(Adresse.GetContent());
            return ele;
        }
    }
}
