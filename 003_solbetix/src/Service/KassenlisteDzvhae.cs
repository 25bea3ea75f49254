using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using CsvHelper;
using CsvHelper.Configuration;

namespace solbetix.Service
{
    /// <summary>
    /// Kassen, die laut Liste des DZVhÄ an einem Selektivvertrag teilnehmen. The list is a
    /// semicolon CSV file with a header row naming at least the columns Ik, VertragsKürzel and
    /// VertragsTyp (further columns are ignored). The first row for an IK wins.
    /// </summary>
    public class KassenlisteDzvhae : IService
    {
        private readonly string csvFile;
        private Dictionary<string, KassenInfo> kassen = new Dictionary<string, KassenInfo>();

        public class KassenInfo
        {
            public string Ik { get; set; }

            /// <summary>
            /// Kürzel des Vertrags, e.g. DE or IM.
            /// </summary>
            public string VertragsKürzel { get; set; }

            /// <summary>
            /// Name of the contract as shown to the user.
            /// </summary>
            public string VertragsTyp { get; set; }
        }

        public KassenlisteDzvhae(string csvFile)
        {
            this.csvFile = csvFile;
        }

        /// <summary>
        /// Null when the IK is not on the list or the list is not loaded.
        /// </summary>
        public KassenInfo GetKassenInfo(string ik)
        {
            return ik != null && kassen.TryGetValue(ik, out var info) ? info : null;
        }

        #region IService-Member

        public void Initialize(IProgress<int> callback)
        {
            Loading = true;
            try
            {
                using var reader = new StreamReader(csvFile);
                using var csv = new CsvReader(reader, new CsvConfiguration(CultureInfo.InvariantCulture) { Delimiter = ";" });
                var liste = new Dictionary<string, KassenInfo>();
                foreach (var info in csv.GetRecords<KassenInfo>())
                {
                    liste.TryAdd(info.Ik.Trim(), info);
                }

                // Replaced as a whole: lookups made while the list loads on the loader's thread see the old one.
                kassen = liste;

                Loaded = true;
            }
            finally
            {
                Loading = false;
            }
        }

        public string GetServiceId() => GetType().Name;

        public string GetServiceName() => "Kassenliste " + Path.GetFileName(csvFile);

        public bool Loaded { get; private set; }

        public bool Loading { get; private set; }

        public bool DelayLoading => false;

        #endregion IService-Member
    }
}
