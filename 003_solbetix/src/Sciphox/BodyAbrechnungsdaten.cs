/*
 * Produces the body element. Each Prozedur in Leistungen and each Diagnose in Diagnosen is
 * rendered by its own GetContent and added to a Prozeduren or Diagnosen container in the sciphox
 * namespace. Each container sits in its own sciphox-ssu block, typed procedure_de or diagnoses_de,
 * inside a local_markup element of the default namespace. Both blocks share one captioned
 * paragraph. Callers fill the lists before GetContent runs, and nothing is cached, so each call
 * reflects the lists' current contents.
 */
using System.Collections.Generic;
using System.Xml.Linq;

namespace solbetix.Sciphox
{
    public class BodyAbrechnungsdaten : SciphoxElement
    {
        public BodyAbrechnungsdaten()
        {
            Leistungen = new();
            Diagnosen = new();
        }

        public override XElement GetContent()
        {
            // List order is kept in the output. An empty list still yields an empty container, so
            // neither block is ever left out.
            var prozeduren = new XElement(LevelOne.Sciphox + "Prozeduren");
            Leistungen.ForEach(l => prozeduren.Add(l.GetContent()));

            var diagnosen = new XElement(LevelOne.Sciphox + "Diagnosen");
            Diagnosen.ForEach(d => diagnosen.Add(d.GetContent()));

           
            // The procedure block always comes before the diagnosis block.
            return new XElement(LevelOne.DefaultNs + "body",
                new XElement(LevelOne.DefaultNs + "section",
                    new XElement(LevelOne.DefaultNs + "paragraph",
                        new XElement(LevelOne.DefaultNs + "caption",
                            new XElement(LevelOne.DefaultNs + "caption_CD",
                                new XAttribute("DN", "Abrechnungsdaten"))),
                        new XElement(LevelOne.DefaultNs + "content",
                            new XElement(LevelOne.DefaultNs + "local_markup",
                                new XAttribute("ignore", "all"),
                                new XAttribute("descriptor", "sciphox"),
                                new XElement(LevelOne.Sciphox + "sciphox-ssu",
                                    new XAttribute("type", "procedure_de"),
                                    new XAttribute("country", "de"),
                                    new XAttribute("version", "v1"),
                                    prozeduren))),
                        new XElement(LevelOne.DefaultNs + "content",
                            new XElement(LevelOne.DefaultNs + "local_markup",
                                new XAttribute("ignore", "all"),
                                new XAttribute("descriptor", "sciphox"),
                                new XElement(LevelOne.Sciphox + "sciphox-ssu",
                                    new XAttribute("type", "diagnoses_de"),
                                    new XAttribute("country", "de"),
                                    new XAttribute("version", "v1"),
                                    diagnosen))))));
        }

        public List<Prozedur> Leistungen { get; }
        public List<Diagnose> Diagnosen { get; }
    }
}
