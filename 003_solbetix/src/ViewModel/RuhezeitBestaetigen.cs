/*
 * Holds the state of a plain dialog that carries one start date for the Leistungszeitraum.
 */
using VELMEDOR.Core.ViewModel;
using solbetix.Model;

namespace solbetix.ViewModel
{
	public class RuhezeitBestätigenViewModel : DialogViewModel
	{
		public const string ViewName = "RuhezeitBestätigenWindow";

		public IntDate StartLeistungszeitraum { get; set; }
	}
}
