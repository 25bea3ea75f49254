/*
 * Hint dialog whose "don't show again" choice is stored in the registry under a fixed value name.
 * Callers check HinweisDeaktiviert before showing it, and OK writes true only when the box is
 * ticked, so this dialog never turns the hint back on.
 */
using solbetix.Util;
using VELMEDOR.Core.ViewModel;

namespace solbetix.ViewModel
{
    public class HinweisZwischenablageViewModel : DialogViewModel
    {
        private const string RegKeyPortalHinweis = "PortalHinweisDeaktiviert";
        public const string ViewName = "HinweisZwischenablageWindow";
        private bool nichtMehrZeigen;

        public static bool HinweisDeaktiviert
        {
            get { return RegistryHelper.GetBoolValue(RegKeyPortalHinweis, false); }
        }

        protected override void OkCommandExecute(object o)
        {
            if (NichtMehrZeigen) { RegistryHelper.SetValue(RegKeyPortalHinweis, true); }
            View.DialogResult = true;
        }

        public bool NichtMehrZeigen
        {
            get { return nichtMehrZeigen; }
            set { if (nichtMehrZeigen != value) { nichtMehrZeigen = value; OnPropertyChanged(nameof(NichtMehrZeigen)); } }
        }
    }
}
