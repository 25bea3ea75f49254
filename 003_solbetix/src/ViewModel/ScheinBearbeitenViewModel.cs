/*
 * Edits a Schein loaded by id against a list of the patient's payers supplied by the caller. The
 * constructor preselects the payer whose Id equals the Schein's payer id. Each new selection looks
 * up the contract whose short code equals the payer's contract type. It then shows the earliest
 * read-in date found for that payer in the quarter of the Schein's GültigBis.
 */
using System.Collections.Generic;
using System.Linq;
using solbetix.Model;

namespace solbetix.ViewModel
{
    public class ScheinBearbeitenViewModel : DbDialogViewModel
    {
        public const string ViewName = "ScheinBearbeitenWindow";

        public ScheinBearbeitenViewModel(int scheinId, IEnumerable<KostenträgerViewModel> patKostenträger)
        {
            Schein = Db.Get<Schein>(scheinId);
            Kostenträger = patKostenträger;
            // If no payer matches, the value stays null; the setter sees no change and skips both
            // lookups, leaving SelVertrag and Einlesedatum empty.
            SelKostenträger = Kostenträger.FirstOrDefault(k => k.Kostenträger.Id == Schein.KostenträgerId);
        }

        public Schein Schein { get; }
        public IEnumerable<KostenträgerViewModel> Kostenträger { get; set; }
        public KostenträgerViewModel SelKostenträger
        {
            get => selKostenträger;
            set
            {
                if (selKostenträger == value)
                    return;
                selKostenträger = value;
                OnPropertyChanged(nameof(SelKostenträger));
                // Selecting null or a payer with an unlisted contract type leaves SelVertrag null.
                SelVertrag = SelektivVertrag.AlleVerträge.FirstOrDefault(v => v.Kürzel == selKostenträger?.Kostenträger.VertragsTyp );
                SucheEinlesedatum();
            }
        }

        private void SucheEinlesedatum()
        {
            // Several read-ins in the quarter are ordered by date and the earliest is shown; with
            // none, the text "keines im Quartal" is shown.
            var e = Einlesevorgang.SucheFürQuartal(Db, SelKostenträger.Kostenträger.Id, Schein.GültigBis).OrderBy(v => v.Datum).FirstOrDefault();
            Einlesedatum = e?.Datum.ToString() ?? "keines im Quartal";
        }

        public SelektivVertrag SelVertrag
        {
            get => selVertrag;
            set
            {
                if (selVertrag == value)
                    return;
                selVertrag = value;
                OnPropertyChanged(nameof(SelVertrag));
            }
        }

        public string Einlesedatum
        {

            get => einlesedatum;
            set
            {
                if (einlesedatum == value) return;
                einlesedatum = value;
                OnPropertyChanged(nameof(Einlesedatum));
            }
        }

        private KostenträgerViewModel selKostenträger;
        private SelektivVertrag selVertrag;
        private string einlesedatum;
    }
}
