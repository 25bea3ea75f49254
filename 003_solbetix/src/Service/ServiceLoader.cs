using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using VELMEDOR.Core;

namespace solbetix.Service
{
    /// <summary>
    /// Creates the catalogue services from the files in the install's stammdaten folder, registers
    /// them with the ServiceLocator and loads them on a background thread. Files:
    /// sdicd_JJJJ.xml (ICD-10-GM, valid from 1 January of JJJJ), icd_ueberleitung_JJJJ.csv (ICD
    /// transition, likewise), sdkrw.xml (coding rules), sdva.xml (coding guide), sdkt.xml
    /// (insurers), plz.csv (postcodes), kassenliste_kh.csv and kassenliste_im.csv (insurer lists
    /// for classic homeopathy and integrative medicine). A catalogue that fails to load stays
    /// registered and empty.
    /// </summary>
    public class ServiceLoader
    {
        private readonly string stammdatenDir;
        private readonly SynchronizationContext context;

        public ServiceLoader(string stammdatenDir)
        {
            this.stammdatenDir = stammdatenDir;
            context = SynchronizationContext.Current;
        }

        public bool LoadingComplete { get; private set; }

        /// <summary>
        /// Raised on the starting thread's synchronization context once every catalogue that is
        /// not delayed has been loaded; the delayed ones (ICD catalogues of other years) follow.
        /// </summary>
        public event EventHandler LoadingCompleted;

        /// <summary>
        /// Registers this loader and every catalogue, then loads them in the background.
        /// </summary>
        public Task Start()
        {
            var services = new List<IService>();
            var jahr = DateTime.Today.Year;

            void Register<T>(T service) where T : IService
            {
                ServiceLocator.RegisterService(service);
                services.Add(service);
            }

            void RegisterJahresdateien<T>(string präfix, string endung, Func<string, int, T> create) where T : IService
            {
                foreach (var datei in Directory.Exists(stammdatenDir) ? Directory.EnumerateFiles(stammdatenDir, präfix + "*" + endung) : [])
                {
                    if (int.TryParse(Path.GetFileNameWithoutExtension(datei).Substring(präfix.Length), out var dateiJahr))
                    {
                        var service = create(datei, dateiJahr);
                        ServiceLocator.RegisterTimedService(new DateTime(dateiJahr, 1, 1), service);
                        services.Add(service);
                    }
                }
            }

            ServiceLocator.RegisterService(this);
            RegisterJahresdateien("sdicd_", ".xml", (datei, j) => new IcdStammdatei(datei, j));
            RegisterJahresdateien("icd_ueberleitung_", ".csv", (datei, j) => new IcdÜberleitungsService(datei, j));
            Register(new KodierRegelwerkStammdatei(Path.Combine(stammdatenDir, "sdkrw.xml"), jahr));
            Register(new VerschlüsselungsanleitungStammdatei(Path.Combine(stammdatenDir, "sdva.xml"), jahr));
            Register(new KostenträgerStammdatei(Path.Combine(stammdatenDir, "sdkt.xml")));
            Register(new PostleitzahlenStammdatei(Path.Combine(stammdatenDir, "plz.csv")));
            Register(new KassenlisteDzvhae(Path.Combine(stammdatenDir, "kassenliste_kh.csv")));
            Register(new KassenlisteIntegrativeMedizin(Path.Combine(stammdatenDir, "kassenliste_im.csv")));

            return Task.Run(() =>
            {
                Laden(services.Where(s => !s.DelayLoading));
                LoadingComplete = true;
                if (context != null)
                    context.Post(_ => LoadingCompleted?.Invoke(this, EventArgs.Empty), null);
                else
                    LoadingCompleted?.Invoke(this, EventArgs.Empty);
                Laden(services.Where(s => s.DelayLoading));
            });
        }

        private static void Laden(IEnumerable<IService> services)
        {
            foreach (var service in services)
            {
                try
                {
                    service.Initialize(null);
                }
                catch (Exception ex)
                {
                    Trace.TraceError("{0} konnte nicht geladen werden: {1}", service.GetServiceName(), ex.Message);
                }
            }
        }
    }
}
