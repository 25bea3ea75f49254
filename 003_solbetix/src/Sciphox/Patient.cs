/*
 * Builds the patient element from a fixed PATSBJ type code, the person subtree, the birth date,
 * the gender code and the insurance subtree, appended in that order.
 */
using System;
using System.Xml.Linq;

namespace solbetix.Sciphox
{
    public class Patient : SciphoxElement
    {
        public Patient()
        {
            Person = new PersonPatient();
            Kostenträger = new SsuInsurance();
        }

        public PersonPatient Person { get; }
        public string Geschlecht { get; set; }
        public DateTime Geburtsdatum { get; set; }
        public SsuInsurance Kostenträger { get; }

        public override XElement GetContent()
        {
            var ele = new XElement(LevelOne.DefaultNs + "patient");
            ele.Add(CreateNode("patient.type_cd", "PATSBJ"));
            ele.Add(Person.GetContent());
            ele.Add(CreateNode("birth_dttm", Geburtsdatum.ToString(XmlDateFormat)));

            // Geschlecht goes into V unchanged, with null written as empty by CreateNode. The S
            // attribute value is fixed.
            var genderNode = CreateNode("administrative_gender_cd", Geschlecht);
            genderNode.Add(new XAttribute("S", "2.16.840.1.113883.5.1"));

            ele.Add(genderNode);
            ele.Add(Kostenträger.GetContent());
            return ele;
        }
    }
}
