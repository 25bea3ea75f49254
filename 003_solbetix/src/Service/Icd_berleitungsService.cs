/*
 * Maps old ICD codes to their new codes for one year, read from a semicolon-separated text file.
 * Initialize loads the file into a lookup keyed by the old code; GetNeueIcdCodes and GetAll then
 * read that lookup. One old code may map to several new codes. If the file does not exist, the
 * lookup stays null but the service still counts as loaded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace solbetix.Service
{
    public class IcdÜberleitungsService : IService
    {
        private readonly int jahr;
        private readonly string dataFile;

        /// <summary>
        /// Null until a file has actually been read.
        /// </summary>
        private ILookup<string, Eintrag> lookup;
        
        public class Eintrag
        {
            internal Eintrag(string csvLine)
            {
                // Only the first two fields are used and later ones are ignored; a line without a
                // ';' makes t[1] throw.
                var t = csvLine.Split(';');
                Alt = t[0].Trim();
                Neu = t[1].Trim();
            }

            public string Alt { get; private set; }
            public string Neu { get; private set; }
        }
        
        private void LoadCsvFile(string fn)
        {
            if (!File.Exists(fn))
            {
                return;
            }

            var lines = File.ReadAllLines(fn);
            var liste = new List<Eintrag>();
            
            foreach (var line in lines)
            {
                // Blank lines are skipped, but a line of spaces only is not and reaches the
                // Eintrag parse.
                if (string.IsNullOrEmpty(line))
                {
                    continue;
                }

                var x = new Eintrag(line);
                liste.Add(x);
            }

            // Several lines with the same old code form one group. For example, "A;B" and "A;C"
            // give GetNeueIcdCodes("A") the list B, C, in file order.
            lookup = liste.ToLookup(a => a.Alt);
        }

        public IcdÜberleitungsService(string fileName, int jahr)
        {
            dataFile = fileName;
            this.jahr = jahr;
        }

        public IEnumerable<string>? GetNeueIcdCodes(string icdCodeAlt)
        {
            // The explicit Contains check returns null rather than the empty sequence that the
            // lookup indexer gives for an unknown key. Keys are matched case-sensitively.
            if (lookup == null || !lookup.Contains(icdCodeAlt))
            {
                return null;
            }

            return lookup[icdCodeAlt].Select(g => g.Neu).ToList();
        }

        public List<IGrouping<string, Eintrag>> GetAll() =>
            lookup.ToList();


        #region IService-Member

        public void Initialize(IProgress<int> callback)
        {
            Loading = true;
            try
            {
                LoadCsvFile(dataFile);
                // Set even when LoadCsvFile returned early because the file was missing.
                Loaded = true;
            }
            finally
            {
                Loading = false;
            }
        }

        public string GetServiceId()
        {
            return "icdueberleitung_" + jahr;
        }

        public string GetServiceName()
        {
            return "ICD Überleitungsstammdatei " + jahr;
        }

        public bool Loaded { get; private set; }

        public bool Loading { get; private set; }

        public bool DelayLoading => false;

        #endregion IService-Member
    }
}
