/*
 * Holds the state of a dialog for picking one Praxis from a supplied list; OK stays disabled until
 * a selection exists.
 */
using solbetix.Model;
using VELMEDOR.Core.ViewModel;
using System.Collections.Generic;

namespace solbetix.ViewModel
{
	public class PraxisAuswahlViewModel : DialogViewModel
	{
		public const string ViewName = "PraxisAuswahlWindow";

		private IEnumerable<Praxis> praxisListe;
		public IEnumerable<Praxis> PraxisListe
		{
			get { return praxisListe; }
			set { praxisListe = value; OnPropertyChanged("PraxisListe"); }
		}

		private Praxis selPraxis;
		public Praxis SelPraxis
		{
			get { return selPraxis; }
			// Re-querying OK before notifying keeps the button's enabled state in step with
			// CanOkCommandExecute; setting the same selection again exits early.
			set { if (selPraxis == value) return; selPraxis = value; OkCommand.RaiseCanExecuteChanged(); OnPropertyChanged("SelPraxis"); }
		}

		protected override bool CanOkCommandExecute()
		{
			return SelPraxis != null;
		}
	}
}
