/*
 * Data holder for printing one Schein: quarter text, patient, payer and the service and diagnosis
 * lists. Two flags report whether either list is empty and call Any on the lists each time they
 * are read.
 */
using solbetix.Model;
using System.Collections.Generic;
using System.Linq;

namespace solbetix.ViewModel
{
    public class AbrechnungsscheinDruckenViewModel
    {
        #region Properties

        public string QuartalText { get; set; }

        public Patient Patient { get; set; }

        public Kostenträger Kostenträger { get; set; }

        public IEnumerable<Leistung> Leistungen { get; set; }

        public IEnumerable<Diagnose> Diagnosen { get; set; }

        public bool KeineLeistungen => !this.Leistungen.Any();

        public bool KeineDiagnosen => !this.Diagnosen.Any();

        #endregion
    }
}
