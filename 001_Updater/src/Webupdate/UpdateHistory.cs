using System;
using System.Collections.Generic;
using System.Linq;

namespace Updater.Webupdate
{
    /// <summary>
    /// Die bereits installierten Updates (konfig\updatehistory.xml im Format der Update-Liste).
    /// Eine fehlende Datei ergibt eine leere Historie.
    /// </summary>
    public class UpdateHistory
    {
        private readonly string xmlFile;

        public UpdateHistory(string xmlFile)
        {
            this.xmlFile = xmlFile;
            Items = Update.LoadUpdatesFromFile(xmlFile).ToList();
        }

        public List<Update> Items { get; }

        /// <summary>
        /// Trägt ein installiertes Update ein; als Datum gilt der Zeitpunkt der Installation.
        /// </summary>
        public void AddInstalledUpdate(Guid id, string beschreibung)
        {
            Items.Add(new Update
            {
                Id = id,
                Beschreibung = beschreibung,
                MinVersion = "0.0.0.0",
                MaxVersion = "9999.9999.9999.9999",
            });
        }

        public void Save()
        {
            Update.SaveUpdatesToFile(Items, xmlFile);
        }
    }
}
