/*
 * Base of every document element. Each subclass returns its XElement from GetContent, and
 * CreateNode builds the usual default-namespace element holding its value in V, writing null as
 * empty.
 */
using System.Collections.Generic;
using System.Xml.Linq;

namespace solbetix.Sciphox
{
    public abstract class SciphoxElement
    {
        public const string XmlDateFormat = "yyyy-MM-dd";

        protected SciphoxElement()
        {
            Children = [];
        }

        protected XElement CreateNode(string name, string value)
        {
            return new XElement(LevelOne.DefaultNs + name, new XAttribute("V", value ?? ""));
        }

        public List<SciphoxElement> Children { get; }

        public abstract XElement GetContent();
    }
}
