/*
 * Backs a dialog that browses a coding-guideline master file loaded through ServiceLocator. Its
 * main chapters become the table of contents, and choosing a node sends that node's description to
 * the view as HTML.
 */
using System.Collections.Generic;
using solbetix.Service;
using VELMEDOR.Core;
using VELMEDOR.Core.View;
using VELMEDOR.Core.ViewModel;

namespace solbetix.ViewModel
{
	public class SdvaBetrachterViewModel : DialogViewModel
	{
		VerschlüsselungsanleitungStammdatei.Knoten selKnoten;

		public IEnumerable<VerschlüsselungsanleitungStammdatei.HauptKapitel> Inhaltsverzeichnis { get; set; }

		/// <summary>
		/// Clearing the selection sends an empty string, so the view blanks its HTML content.
		/// </summary>
		public VerschlüsselungsanleitungStammdatei.Knoten SelKnoten { get => selKnoten;
			set { if (selKnoten == value) return;
				selKnoten = value;
				OnPropertyChanged(nameof(this.SelKnoten));
				this.OnShowHtmlContentEvent?.Invoke(selKnoten == null ? string.Empty : selKnoten.Beschreibung);
			} }

		public delegate void ShowHtmlContentEvent(string html);
		public event ShowHtmlContentEvent OnShowHtmlContentEvent;

		public const string ViewName = "SdvaBetrachterWindow";
		public SdvaBetrachterViewModel()
		{
			var sdva = ServiceLocator.Get<VerschlüsselungsanleitungStammdatei>(false);
			this.Inhaltsverzeichnis = sdva.HauptKapitelListe;
		}
	}
}
