/*
 * Manages which columns the search list shows by loading column flags from the given settings file
 * and copying each one into a SpaltenInfo entry that the dialog can edit. When OK is pressed, each
 * entry's flag is written back to the matching settings property by name, the settings are saved,
 * and the base class finishes the OK handling. The konfig object is shared between the constructor
 * and the OK handler, and only OK writes changes back to it.
 */
using solbetix.Konfig;
using VELMEDOR.Core.ViewModel;
using System.Collections.Generic;

namespace solbetix.ViewModel
{
  /// <summary>
  /// ViewModel für die Konfiguration der Spalten in der Such-Liste.
  /// </summary>
  public class SuchListeKonfigViewModel : DialogViewModel
  {
    public SuchListeKonfigViewModel(string filename)
    {

      // Load must run before the list is built, because each entry copies the flag value once at
      // that point.
      konfig = new SucheSpaltenSettings(filename);
      konfig.Load();

      // PropName comes from nameof, so it always matches a settings property, while SpaltenName is
      // only display text; for example, "Letzte Karte gelesen" maps to LetztesEinlesedatum.
      Spalten = new List<SpaltenInfo>
      {
        new SpaltenInfo { SpaltenName = "Geburtsdatum", IsSelected = konfig.Geburtsdatum, PropName = nameof(konfig.Geburtsdatum) },
        new SpaltenInfo { SpaltenName = "Geschlecht", IsSelected = konfig.Geschlecht, PropName = nameof(konfig.Geschlecht) },
        new SpaltenInfo { SpaltenName = "Wohnort", IsSelected = konfig.Wohnort, PropName = nameof(konfig.Wohnort) },
        new SpaltenInfo { SpaltenName = "Kostenträger", IsSelected = konfig.Kostenträger, PropName = nameof(konfig.Kostenträger) },
        new SpaltenInfo { SpaltenName = "Versichertennummer", IsSelected = konfig.Versichertennummer, PropName = nameof(konfig.Versichertennummer) },
        new SpaltenInfo { SpaltenName = "Vertragstyp", IsSelected = konfig.Vertragstyp, PropName = nameof(konfig.Vertragstyp) },
        new SpaltenInfo { SpaltenName = "Erstanamnese", IsSelected = konfig.Erstanamnese, PropName = nameof(konfig.Erstanamnese) },
        new SpaltenInfo { SpaltenName = "Letzter Besuch", IsSelected = konfig.LetzterBesuch, PropName = nameof(konfig.LetzterBesuch) },
        new SpaltenInfo { SpaltenName = "Letzte Karte gelesen", IsSelected = konfig.LetztesEinlesedatum, PropName = nameof(konfig.LetztesEinlesedatum) },
        new SpaltenInfo { SpaltenName = "Betreuarzt", IsSelected = konfig.Betreuarzt, PropName = nameof(konfig.Betreuarzt) },
        new SpaltenInfo { SpaltenName = "Ruhezeit ab", IsSelected = konfig.RuhezeitAb, PropName = nameof(konfig.RuhezeitAb) },
      };
    }


    protected override void OkCommandExecute(object? o)
    {
      foreach (SpaltenInfo spalteninfo in Spalten)
      {
        // The property is found by PropName; if none matches, the null-conditional skips that
        // entry without error.
        konfig.GetType().GetProperty(spalteninfo.PropName)?.SetValue(konfig, spalteninfo.IsSelected);
      }
      // Saved only once every flag has been copied back, so the file is written a single time per
      // OK.
      konfig.Save();
      base.OkCommandExecute(o);
    }


    /// <summary>
    /// Info zu einer Spalte in der Spalten-Konfiguration.
    /// </summary>
    public class SpaltenInfo
    {
      public required string PropName { get; set; }

      public required string SpaltenName { get; set; }

      /// <summary>
      /// Holds the edited state, which starts from the loaded setting and reaches konfig only on
      /// OK.
      /// </summary>
      public bool IsSelected { get; set; }
    }


    public IEnumerable<SpaltenInfo> Spalten { get; }


    /// <summary>
    /// Konfiguration für die Spalten in der Suchliste.
    /// </summary>
    private readonly SucheSpaltenSettings konfig;

    /// <summary>
    /// Name des Views.
    /// </summary>
    public const string ViewName = "SuchListeKonfigWindow";
  }
}
