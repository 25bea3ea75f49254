using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace solbetix.Service
{
    /// <summary>
    /// Postcodes with their places and federal state, read from semicolon lines
    /// "plz;ort;bundesland" (no header). A postcode can have several places.
    /// </summary>
    public class PostleitzahlenStammdatei : IService
    {
        private readonly string datei;
        private ILookup<string, string[]> einträge = Enumerable.Empty<string[]>().ToLookup(t => t[0]);

        public PostleitzahlenStammdatei(string datei)
        {
            this.datei = datei;
        }

        /// <summary>
        /// Places in file order; empty for an unknown postcode.
        /// </summary>
        public IEnumerable<string> GetOrte(string plz)
        {
            return einträge[plz?.Trim() ?? string.Empty].Select(t => t[1]);
        }

        /// <summary>
        /// Null for an unknown postcode.
        /// </summary>
        public string GetBundesland(string plz)
        {
            return einträge[plz?.Trim() ?? string.Empty].Select(t => t.Length > 2 ? t[2] : null).FirstOrDefault();
        }

        #region IService-Member

        public void Initialize(IProgress<int> callback)
        {
            Loading = true;
            try
            {
                einträge = File.ReadLines(datei)
                    .Where(l => !string.IsNullOrWhiteSpace(l))
                    .Select(l => l.Split(';').Select(t => t.Trim()).ToArray())
                    .ToLookup(t => t[0]);
                Loaded = true;
            }
            finally
            {
                Loading = false;
            }
        }

        public string GetServiceId() => "plz";

        public string GetServiceName() => "Postleitzahlen-Stammdatei";

        public bool Loaded { get; private set; }

        public bool Loading { get; private set; }

        public bool DelayLoading => false;

        #endregion IService-Member
    }
}
