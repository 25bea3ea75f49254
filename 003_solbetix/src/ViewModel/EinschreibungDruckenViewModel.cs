/*
 * Builds the patient's declaration of participation as a one-page WPF FixedDocument from the
 * objects passed to the constructor, and prints it. The view has to call ViewIsLoaded first: that
 * fills XpsEinschreibung and raises VorschauDocumentVerfügbar so the preview can show the page.
 * OkCommandExecute then prints that same document, so it needs ViewIsLoaded to have run. A local
 * setting chooses whether printing goes through the legacy shell path or through the WPF print
 * dialog.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using solbetix.Model;
using VELMEDOR.Core;
using VELMEDOR.Core.ViewModel;

namespace solbetix.ViewModel
{
    /// <summary>
    /// The patient's declaration of participation in the enrolment's contract as a printable A4
    /// page: shown as a preview once the window is loaded, printed on OK.
    /// </summary>
    public class EinschreibungDruckenViewModel : DialogViewModel
    {
        public const string ViewName = "EinschreibungDruckenWindow";

        private readonly Patient patient;
        private readonly Kostenträger kostenträger;
        private readonly Praxis praxis;
        private readonly Arzt arzt;
        private readonly Einschreibung einschreibung;
        private readonly bool mehrereÄrzte;

        /// <summary>
        /// With more than one doctor in the practice the form names the enrolling doctor.
        /// </summary>
        public EinschreibungDruckenViewModel(Patient patient, Kostenträger kostenträger, Praxis praxis, Arzt arzt,
            Einschreibung einschreibung, bool mehrereÄrzte)
        {
            this.patient = patient;
            this.kostenträger = kostenträger;
            this.praxis = praxis;
            this.arzt = arzt;
            this.einschreibung = einschreibung;
            this.mehrereÄrzte = mehrereÄrzte;
            Title = "Teilnahmeerklärung drucken";
            OkButtonCaption = "Drucken";
        }

        public event EventHandler VorschauDocumentVerfügbar;

        public FixedDocument XpsEinschreibung { get; private set; }

        /// <summary>
        /// Builds the page on the window's thread, which owns it from then on.
        /// </summary>
        public void ViewIsLoaded()
        {
            // Sizes are WPF device-independent units (1/96 inch). 794 × 1123 is A4 (210 × 297 mm),
            // and a 76-unit margin (about 20 mm) on each side leaves 794 − 2 × 76 = 642 units of
            // text width.
            var inhalt = new StackPanel { Margin = new Thickness(76), Width = 794 - 2 * 76 };
            // Appends one wrapping paragraph to the stack. Abstand is that paragraph's own top
            // margin, so each line sets its gap to the line above.
            void Zeile(string text, double größe = 14, bool fett = false, double abstand = 4) => inhalt.Children.Add(new TextBlock
            {
                Text = text, FontSize = größe, FontWeight = fett ? FontWeights.Bold : FontWeights.Normal,
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, abstand, 0, 0)
            });

            // The heading gets no top gap because the panel's margin already places it.
            Zeile("Teilnahmeerklärung", 24, true, 0);
            Zeile("zum Selektivvertrag " + SelektivVertrag.Get(einschreibung.VertragsTyp).Name, 16, true);
            Zeile("Versicherte/r", fett: true, abstand: 24);
            Zeile(patient.VornameNameMitTitel + ", geb. " + patient.Geburtsdatum);
            Zeile(patient.Strasse + " " + patient.Hausnr + ", " + patient.Plz + " " + patient.Ort);
            Zeile("Krankenkasse", fett: true, abstand: 16);
            Zeile(kostenträger.KassenName + " (IK " + kostenträger.KassenNummer + ")");
            Zeile("Versichertennummer " + kostenträger.VersNummer);
            Zeile("Praxis", fett: true, abstand: 16);
            Zeile(praxis.Name + ", BSNR " + praxis.Bsnr);
            Zeile(praxis.Strasse + " " + praxis.Hausnr + ", " + praxis.Plz + " " + praxis.Ort);
            // Only this flag decides, and arzt is read only inside this branch, so its fields are
            // never used when the flag is false.
            if (mehrereÄrzte)
            {
                Zeile(arzt.NameMitTitel + ", LANR " + arzt.Lanr);
            }
            Zeile("Ich erkläre hiermit meine Teilnahme an dem oben genannten Vertrag ab dem " + einschreibung.Datum +
                  ". Ich wurde über Inhalt und Ablauf des Vertrags informiert.", abstand: 24);
            // The two underscore runs form the signature lines. The caption below is spaced by
            // hand to sit under them, so changing one means realigning the other.
            Zeile("_______________________________          _______________________________", abstand: 60);
            Zeile("Datum, Unterschrift Versicherte/r                      Stempel, Unterschrift Arzt", 11);

            // The page has the same A4 size that the content width was computed from.
            var seite = new FixedPage { Width = 794, Height = 1123 };
            seite.Children.Add(inhalt);
            // The page is attached to its PageContent through IAddChild before the PageContent is
            // added to the document.
            var seitenInhalt = new PageContent();
            ((IAddChild)seitenInhalt).AddChild(seite);
            // Each call creates a new document, so calling ViewIsLoaded again replaces the preview
            // and raises the event again.
            XpsEinschreibung = new FixedDocument();
            XpsEinschreibung.Pages.Add(seitenInhalt);
            // Listeners read the page from XpsEinschreibung. With no subscriber the event is
            // skipped.
            VorschauDocumentVerfügbar?.Invoke(this, EventArgs.Empty);
        }

        protected override void OkCommandExecute(object o)
        {
            // The legacy path prints without asking the user and then always closes the dialog.
            if (ServiceLocator.Get<Konfig.LocalSettings>(false).LegacyXpsPrinting)
            {
                Print.AusdruckHelper.XpsPrintWithShellExecute(XpsEinschreibung.DocumentPaginator);
            }
            else
            {
                var printDialog = new PrintDialog();
                // GetValueOrDefault turns a null dialog result into false. On cancel the method
                // returns before the base OK handling, so the preview stays open.
                if (!printDialog.ShowDialog().GetValueOrDefault()) return;
                printDialog.PrintDocument(XpsEinschreibung.DocumentPaginator, "Teilnahmeerklärung");
            }
            // The base OK handling runs only after the document has been handed to the printer.
            base.OkCommandExecute(o);
        }
    }
}
