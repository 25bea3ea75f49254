/*
 * Holds the LevelOne tree and writes it to a file: Save asks LevelOne for the full element tree
 * and writes it as indented ISO-8859-1 XML.
 */
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace solbetix.Sciphox
{
    public class AbrechnungsDatei
    {
        public AbrechnungsDatei()
        {
            LevelOne = new LevelOne();
        }

        public LevelOne LevelOne { get; }

        public void Save(string filename)
        {
            // The tree is built before the old file is deleted, so a null attribute value that
            // makes XAttribute throw leaves the existing file in place.
            var doc = new XDocument(LevelOne.GetContent());
            if (File.Exists(filename))
                File.Delete(filename);
            using (var writer = XmlWriter.Create(filename, new XmlWriterSettings { Indent = true, Encoding = Encoding.GetEncoding("iso-8859-1") }))
            {
                doc.Save(writer);
            }
        }
    }
}
