/*
 * Wraps SelektivVertrag values in selectable items for a dialog, preselects the first, and exposes
 * the first selected item's contract.
 */
using System.Collections.Generic;
using System.Linq;
using solbetix.Model;
using VELMEDOR.Core.ViewModel;

namespace solbetix.ViewModel;

public class VertragsTypAuswählenViewModel : DialogViewModel
{
    public const string ViewName = "VertragsTypAuswählenWindow";

    public IEnumerable<Item> Verträge { get; }

    public SelektivVertrag SelVertrag => Verträge.FirstOrDefault(v => v.Selected).Vertrag;

    public VertragsTypAuswählenViewModel(IEnumerable<SelektivVertrag> verträge)
    {
        // ToList keeps one fixed set of Item objects, so the Selected flag set below persists
        // across enumerations.
        Verträge = verträge.Select(v => new Item() { Vertrag = v }).ToList();
        Verträge.First().Selected = true;
    }

    public class Item
    {
        public SelektivVertrag Vertrag { get; set; }
        public bool Selected { get; set; }
    }
}
