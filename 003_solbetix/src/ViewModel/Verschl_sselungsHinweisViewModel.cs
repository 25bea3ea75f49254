/*
 * Shows encoding instructions as one HTML string. On OK it opens the SdvaBetrachter window modally
 * and closes itself only after that window returns.
 */
using solbetix.Service;
using VELMEDOR.Core.View;
using VELMEDOR.Core.ViewModel;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace solbetix.ViewModel
{
    public class VerschlüsselungsHinweisViewModel : DialogViewModel
    {
        public const string ViewName = "VerschlüsselungsHinweisWindow";

        public VerschlüsselungsHinweisViewModel(IEnumerable<VerschlüsselungsanleitungStammdatei.Knoten> kodierAnleitungen) {

            Html =
                "<div>" +
                kodierAnleitungen?.Aggregate(string.Empty, (s, knoten) => s + @"<h1>" + knoten.Titel + @"</h1>" + knoten.Beschreibung) +
                "</div>";
        }

        protected override void OkCommandExecute(object o)
        {
            ViewModelBase vmSdva = new SdvaBetrachterViewModel();
            vmSdva.View = ViewService.CreateView(View, "SdvaBetrachterWindow");
            vmSdva.View.ShowDialog();
            base.OkCommandExecute(o);
        }

        public string Html { get; }
    }
}
