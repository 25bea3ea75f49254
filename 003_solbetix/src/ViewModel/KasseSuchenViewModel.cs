/*
 * Searches the payer master data as the user types and offers the hits for selection. Each change
 * of the search text or of the validity filter reruns the search. The filter lives in a static
 * field shared by all instances; each constructor loads it from the registry, and OK writes it
 * back only if it was changed. A search with exactly one hit preselects that hit, which enables
 * OK.
 */
using System.Collections.Generic;
using System.Drawing.Printing;
using solbetix.Kbv;
using solbetix.Service;
using VELMEDOR.Core;
using VELMEDOR.Core.ViewModel;
using System.Linq;
using solbetix.Util;
using Microsoft.Win32;

namespace solbetix.ViewModel
{
    public class KasseSuchenViewModel : DialogViewModel
    {
        private const string RegKasseSuchDialogFilter = "KasseSuchDialogFilter";
        private static bool einstellungVerändert;
        public const string ViewName = "KasseSuchenWindow";

        private readonly KostenträgerStammdatei ktstamm;
        private string suchText;
        private IEnumerable<Kostenträger> suchergebnis;
        private static bool nurGültigeKassenAnzeigen;
        private Kostenträger selKt;

        public KasseSuchenViewModel()
        {
            ktstamm = ServiceLocator.Get<KostenträgerStammdatei>(false);
                // Loading in the constructor overwrites the shared static filter, so every new
                // dialog starts from the stored registry value and drops unsaved changes made in
                // earlier dialogs.
                EinstellungLaden();
        }

        public string SuchText
        {
            get { return suchText; }
            set
            {
                if (suchText == value) { return; }
                suchText = value;
                OnPropertyChanged(nameof(SuchText));
                Suchen();
            }
        }

        private void Suchen()
        {
            // Fewer than three characters clear the result list without searching, but SelKt keeps
            // its previous value.
            if (string.IsNullOrEmpty(suchText) || suchText.Length < 3)
            {
                Suchergebnis = null;
                return;
            }
            List<Kostenträger> kassen;
            if (suchText.All(char.IsDigit))
            {
                // All-digit input of up to five digits searches by VKNR unless it starts with
                // "10"; longer input or a "10" prefix searches by IK, so "12345" goes to VKNR but
                // "10123" and "123456" go to IK.
                if (suchText.Length <= 5 && suchText.Substring(0, 2) != "10") { kassen = ktstamm.SucheNachVknr(suchText); }
                else { kassen = ktstamm.SucheNachIk(suchText); }
            }
            else { kassen = ktstamm.SucheNachName(suchText); }
            // With the filter on, dissolved and merged payers are removed; with it off they stay
            // but sort after the valid ones, because false orders before true.
            if (NurGültigeKassenAnzeigen)
            {
                kassen.RemoveAll(kt => kt.Aufgelöst || kt.Fusioniert);
                this.Suchergebnis = kassen.OrderBy(kt => kt.Name);
            }
            else
            {
                Suchergebnis = kassen.OrderBy(kt => kt.Fusioniert || kt.Aufgelöst).ThenBy(kt => kt.Name);
            }
            // The count is taken after filtering, so a single valid hit is selected even when
            // removed entries existed; any other count clears the selection.
            SelKt=kassen.Count==1? kassen.First() : null;
        }

        public IEnumerable<Kostenträger> Suchergebnis
        {
            get { return suchergebnis; }
            set
            {
                suchergebnis = value;
                OnPropertyChanged(nameof(Suchergebnis));
            }
        }

        public bool NurGültigeKassenAnzeigen
        {
            get { return nurGültigeKassenAnzeigen; }
            set
            {
                if (nurGültigeKassenAnzeigen == value) { return; }
                nurGültigeKassenAnzeigen = value;
                // Marks the shared setting as changed so the next OK saves it.
                einstellungVerändert = true;
                OnPropertyChanged(nameof(NurGültigeKassenAnzeigen));
                Suchen();
            }
        }

        protected override bool CanOkCommandExecute()
        {
            return SelKt!=null;
        }

        protected override void OkCommandExecute(object o)
        {
            if (einstellungVerändert) { EinstellungSpeichern(); }
            base.OkCommandExecute(o);
        }

        private static void EinstellungSpeichern()
        {
                RegistryHelper.SetValue(RegKasseSuchDialogFilter, nurGültigeKassenAnzeigen);
                einstellungVerändert = false;
        }

        private static void EinstellungLaden()
        {
            // Shows only valid payers by default when no registry value exists.
            nurGültigeKassenAnzeigen = RegistryHelper.GetBoolValue(RegKasseSuchDialogFilter, true);
            einstellungVerändert = false;
        }

        public Kostenträger SelKt
        {
            get
            {
                return selKt;
            }
            set
            {
                if(selKt==value)
                {
                    return;    
                }

                selKt=value;
                OnPropertyChanged(nameof(SelKt));
                // OK availability follows the selection.
                OkCommand.RaiseCanExecuteChanged();
            }
        }
    }
}
