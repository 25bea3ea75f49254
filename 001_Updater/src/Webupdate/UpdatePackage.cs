/*
 * Turns an XML update list into Update objects, built one per "update" element under an "updates"
 * root.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Updater.Webupdate
{
    public class UpdatePackage
    {
        public UpdatePackage()
        {
            Updates = new List<Update>();
        }

        public static UpdatePackage FromXml(XDocument xml)
        {
            var package = new UpdatePackage();
            // The root name check ignores namespaces, and a document without a root also throws.
            if (xml.Root?.Name.LocalName != "updates")
                throw new Exception("Ungültiges Update-Package");

            package.Updates =
                (from u in xml.Root.Elements("update")
                    select Update.FromXml(u)).ToList();

            return package;
        }

        public List<Update> Updates { get; private set; }
    }
}
