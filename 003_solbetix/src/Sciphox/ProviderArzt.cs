/*
 * Wraps PersonArzt in a provider element whose provider.type_cd V comes from TypeCd, which starts
 * as PRF. Children keeps the instance made in the constructor, so assigning Person later changes
 * the output but not that list.
 */
using System.Xml.Linq;

namespace solbetix.Sciphox
{
    public class ProviderArzt : SciphoxElement
    {
        public ProviderArzt()
        {
            Person = new PersonArzt();
            Children.Add(Person);
            TypeCd = "PRF";
        }

        public PersonArzt Person { get; set; }
        public string TypeCd { get; set; }

        public override XElement GetContent()
        {
            var ele = new XElement(LevelOne.DefaultNs + "provider",
                new XElement(LevelOne.DefaultNs + "provider.type_cd",
                    new XAttribute("V", TypeCd))
            );
            ele.Add(Person.GetContent());
            return ele;
        }
    }
}
