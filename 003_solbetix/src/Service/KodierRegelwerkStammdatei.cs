/*
 * Wraps the coding-rule set as a service. Each call to Initialize creates a new KodierRegelwerk
 * and loads it from the file. Loaded becomes true only if Laden returns without throwing, and
 * Loading is reset in every case. Jahr is stored but not part of the service id.
 */
#nullable enable

using System;
using solbetix.Kbv;

namespace solbetix.Service
{
    public class KodierRegelwerkStammdatei : IService
    {
        private readonly string filename;
        /// <summary>
        /// Assigned in Initialize; null! only silences the nullable warning until then.
        /// </summary>
        private KodierRegelwerk regelwerk = null!;

        public KodierRegelwerkStammdatei(string filename, int jahr)
        {
            this.filename = filename;
            this.Jahr = jahr;
        }

        public bool Loaded { get; private set; }

        public bool Loading { get; private set; }

        public void Initialize(IProgress<int> callback)
        {
            // A fresh instance per call, so repeated Initialize calls replace the previously
            // loaded rules.
            regelwerk = new KodierRegelwerk();
            Loading = true;
            try
            {
                regelwerk.Laden(filename);
                Loaded = true;
            }
            finally
            {
                Loading = false;
            }
        }

        public string GetServiceId() => "KBVKRW";

        public string GetServiceName() => "Kodierregelwerk (KBV)";

        public bool DelayLoading => false;

        public int Jahr { get; }
    }
}
