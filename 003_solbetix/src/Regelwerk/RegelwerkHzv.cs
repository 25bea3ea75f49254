/*
 * Picks the billing rule set for a selective contract and gives rule sets a fluent Verifier that
 * checks one service (Leistung) against billing limits. Get maps a contract abbreviation to one
 * rule-set object per contract, which is created on first request and kept in static fields.
 * Subclasses implement LeistungMöglich, usually by starting a chain with Verify and ending it with
 * IsValid. Each Verifier check does nothing once an earlier check has failed, so only the first
 * failing rule's message survives. Counting checks ask the context for counts in a date window,
 * scoped by contract abbreviation and bsnr, and pass along the other new services.
 */
using solbetix.Model;

namespace solbetix.Regelwerk;

public abstract class IvHomRegelwerk
{
  /// <summary>
  /// Cache fields, one per contract, filled lazily by Get so that later calls for the same
  /// abbreviation return the same instance.
  /// </summary>
  private static RegelwerkDEQ regelwerkDEQ;
  private static RegelwerkDE regelwerkDE;
  private static RegelwerkED regelwerkED;
  private static RegelwerkP regelwerkP;
  private static RegelwerkE regelwerkE;
  private static RegelwerkIM regelwerkIM;

  protected abstract string GetVertragsKürzel();

  /// <summary>
  /// Calls the abstract getter on every access, and the result is passed to each Verifier as its
  /// vertragsTyp.
  /// </summary>
  protected string VertragsKürzel => GetVertragsKürzel();

  /// <summary>
  /// Returns a fresh Verifier that has not failed yet, so every service check starts its chain
  /// clean.
  /// </summary>
  protected Verifier Verify(Leistung leistung, string bsnr, IRegelwerksKontext kontext,
    IEnumerable<Leistung> andereNeueLeistungen)
  {
    return new Verifier(VertragsKürzel, bsnr, leistung, kontext, andereNeueLeistungen);
  }

  /// <summary>
  /// Compares the abbreviation with each SelektivVertrag's Kürzel using ordinal string equality, in
  /// a fixed order. A value that matches none of them throws ArgumentException instead of returning
  /// null.
  /// </summary>
  public static IvHomRegelwerk Get(string vertragsKürzel)
  {
    if (vertragsKürzel == SelektivVertrag.DEQ.Kürzel)
    {
      return regelwerkDEQ ?? (regelwerkDEQ = new RegelwerkDEQ());
    }
    else if (vertragsKürzel == SelektivVertrag.DE.Kürzel)
    {
      return regelwerkDE ?? (regelwerkDE = new RegelwerkDE());
    }
    else if (vertragsKürzel == solbetix.Model.SelektivVertrag.ED.Kürzel)
    {
      return regelwerkED ?? (regelwerkED = new RegelwerkED());
    }
    else if (vertragsKürzel == solbetix.Model.SelektivVertrag.E.Kürzel)
    {
      return regelwerkE ?? (regelwerkE = new RegelwerkE());
    }
    else if (vertragsKürzel == solbetix.Model.SelektivVertrag.P.Kürzel)
    {
      return regelwerkP ?? (regelwerkP = new RegelwerkP());
    }
    else if (vertragsKürzel == solbetix.Model.SelektivVertrag.IM.Kürzel)
    {
      return regelwerkIM ?? (regelwerkIM = new RegelwerkIM());
    }
    else
    {
      throw new ArgumentException("Unbekannter Vertrag '" + vertragsKürzel + "'", nameof(vertragsKürzel));
    }
  }

  /// <summary>
  /// Returns whether the service may be billed, and sets fehlerText to the reason when it may not.
  /// </summary>
  public abstract bool LeistungMöglich(Leistung leistung, string bsnr, IRegelwerksKontext kontext,
    IEnumerable<Leistung> andereNeueLeistungen, out string fehlerText);

  /// <summary>
  /// Holds the failed flag and the first error message, and returns itself from every check so that
  /// calls can be chained.
  /// </summary>
  protected class Verifier
  {
    private bool error;
    private readonly IRegelwerksKontext kontext;
    private readonly Leistung leistung;
    private readonly string vertragsTyp;
    private readonly string bsnr;
    private string errorMessage = string.Empty;
    private readonly IEnumerable<Leistung> andereNeueLeistungen;

    public Verifier(
      string vertragsTyp,
      string bsnr,
      Leistung leistung,
      IRegelwerksKontext kontext,
      IEnumerable<Leistung> andereNeueLeistungen)
    {
      this.bsnr = bsnr;
      this.kontext = kontext;
      this.leistung = leistung;
      this.andereNeueLeistungen = andereNeueLeistungen;
      this.vertragsTyp = vertragsTyp;
    }

    /// <summary>
    /// Runs the predicate only while no earlier rule has failed, so predicates later in the chain
    /// are never invoked after a failure.
    /// </summary>
    public Verifier Regel(Func<bool> function, string ruleErrorMessage)
    {
      if (error)
      {
        return this;
      }

      if (!function())
      {
        error = true;
        errorMessage = ruleErrorMessage;
      }

      return this;
    }

    /// <summary>
    /// The window runs from two years before the service date to the service date. For example, a
    /// service on 2024-03-10 looks back to 2022-03-10. Any count above zero in that window rejects
    /// the service.
    /// </summary>
    public Verifier Max1MalIn2Jahren()
    {
      if (error)
      {
        return this;
      }

      if (kontext.GetAnzahlLeistungen(
        gnr: leistung.Code,
        vertragsTyp: vertragsTyp,
        bsnr: bsnr,
        datumVon: leistung.Datum.PlusYears(-2),
        datumBis: leistung.Datum,
        andereNeueLeistungen: andereNeueLeistungen) > 0)
      {
        error = true;
        errorMessage = "Ziffer " + leistung.Code + " kann nur alle 2 Jahre abgerechnet werden.";
      }

      return this;
    }

    /// <summary>
    /// Uses the same two-year window as Max1MalIn2Jahren, but counts the other code gnr instead of
    /// this service's own code.
    /// </summary>
    public Verifier NichtMitXIn2Jahren(string gnr)
    {
      if (error)
      {
        return this;
      }

      if (kontext.GetAnzahlLeistungen(gnr, vertragsTyp, bsnr, leistung.Datum.PlusYears(-2), leistung.Datum,
        andereNeueLeistungen) > 0)
      {
        error = true;
        errorMessage = $"Ziffer {leistung.Code} darf nicht zusammen mit {gnr} im selben Zyklus abgerechnet werden.";
      }

      return this;
    }

    public Verifier NichtAlsVertretung()
    {
      if (error)
      {
        return this;
      }

      if (leistung.Vertretung)
      {
        error = true;
        errorMessage = "Ziffer " + leistung.Code + " kann nicht in Vertretung abgerechnet werden.";
      }

      return this;
    }

    /// <summary>
    /// Rejects the service when the existing count is already n or more. With n = 2 and two
    /// services already billed this calendar year, a third is refused.
    /// </summary>
    public Verifier MaxNProKalenderJahr(int n)
    {
      if (error)
      {
        return this;
      }

      if (kontext.GetAnzahlLeistungen(leistung.Code, vertragsTyp, bsnr,
        leistung.Datum.KalenderJahrStart, leistung.Datum.KalenderJahrEnde, andereNeueLeistungen) >= n)
      {
        error = true;
        errorMessage = $"Ziffer {leistung.Code} darf nur {n} mal im Kalenderjahr abgerechnet werden.";
      }

      return this;
    }

    public Verifier MaxNProQuartal(int n)
    {
      if (error)
      {
        return this;
      }

      if (kontext.GetAnzahlLeistungen(leistung.Code, vertragsTyp, bsnr,
        leistung.Datum.QuartalStart, leistung.Datum.QuartalEnde, andereNeueLeistungen) >= n)
      {
        error = true;
        errorMessage = $"Ziffer {leistung.Code} darf nur {n} mal im Quartal abgerechnet werden.";
      }

      return this;
    }

    /// <summary>
    /// Uses the service date as both the start and end of the window, so only services on the same
    /// day are counted.
    /// </summary>
    public Verifier MaxNProTag(int n)
    {
      if (error)
      {
        return this;
      }

      if (kontext.GetAnzahlLeistungen(leistung.Code, vertragsTyp, bsnr, leistung.Datum,
            leistung.Datum, andereNeueLeistungen) >= n)
      {
        error = true;
        errorMessage = $"Ziffer {leistung.Code} darf nur {n} mal am Tag abgerechnet werden.";
      }

      return this;
    }

    public Verifier NichtMitXImQuartal(string gnr)
    {
      if (error)
      {
        return this;
      }

      if (kontext.GetAnzahlLeistungen(gnr, vertragsTyp, bsnr, leistung.Datum.QuartalStart,
        leistung.Datum.QuartalEnde, andereNeueLeistungen) > 0)
      {
        error = true;
        errorMessage =
          $"Ziffer {leistung.Code} darf nicht zusammen mit {gnr} im selben Quartal abgerechnet werden.";
      }

      return this;
    }

    /// <summary>
    /// A service billed as a substitute is exempt when the context reports substitute treatment on
    /// that date. Otherwise an initial anamnesis must exist under this contract as of the service
    /// date.
    /// </summary>
    public Verifier ErstanamneseVorhanden()
    {
      if (error)
      {
        return this;
      }

      if (leistung.Vertretung && kontext.WirdInVertretungBehandelt(leistung.Datum))
      {
        return this;
      }

      if (!kontext.ErstAnamneseExistiert(vertragsTyp, leistung.Datum, andereNeueLeistungen))
      {
        error = true;
        errorMessage = "Ziffer " + leistung.Code + " benötigt eine vorherige Erstanamnese.";
      }

      return this;
    }

    public Verifier NichtMitXAmTag(string gnr)
    {
      if (error)
      {
        return this;
      }

      if (kontext.GetAnzahlLeistungen(gnr, vertragsTyp, bsnr, leistung.Datum,
        leistung.Datum, andereNeueLeistungen) > 0)
      {
        error = true;
        errorMessage = $"Ziffer {leistung.Code} darf nicht zusammen mit {gnr} am selben Tag abgerechnet werden.";
      }

      return this;
    }

    /// <summary>
    /// errorMsg is an empty string when every check passed.
    /// </summary>
    public bool IsValid(out string errorMsg)
    {
      errorMsg = errorMessage;
      return !error;
    }

    /// <summary>
    /// Takes the highest calendar-year count among gnrs and remembers which code produced it; on a
    /// tie, the first such code is kept. For example, with A = 3 and B = 5 the limit is 5 from B,
    /// so an own count of 6 fails and 5 passes. With an empty gnrs, or all counts at zero, the
    /// limit is 0 and the message names no code.
    /// </summary>
    public Verifier NichtMehrAlsAndereLeistungenImKalenderJahr(IEnumerable<string> gnrs)
    {
      if (error)
      {
        return this;
      }

      var kjStart = leistung.Datum.KalenderJahrStart;
      var kjEnde = leistung.Datum.KalenderJahrEnde;
      var letzteAndereNichtAntastbar = 0;
      string letzteAndereGnr = string.Empty;

      foreach (var gnr in gnrs)
      {
        var anzahlLeistungen = kontext.GetAnzahlLeistungen(gnr, vertragsTyp, bsnr, kjStart, kjEnde,
          andereNeueLeistungen);
        if (anzahlLeistungen > letzteAndereNichtAntastbar)
        {
          letzteAndereNichtAntastbar = anzahlLeistungen;
          letzteAndereGnr = gnr;
        }
      }

      if (kontext.GetAnzahlLeistungen(leistung.Code, vertragsTyp, bsnr, kjStart, kjEnde,
        andereNeueLeistungen) > letzteAndereNichtAntastbar)
      {
        error = true;
        errorMessage =
          $"Ziffer {leistung.Code} darf nicht häufiger als {letzteAndereGnr} im Kalenderjahr abgerechnet werden.";
      }

      return this;
    }

    /// <summary>
    /// Passes the day after the service date as the cutoff, so services on the service date itself
    /// fall before it. The check fails if no conversation service is found, or if the last use of
    /// this code is not earlier than that conversation. For example, a conversation on the 5th and
    /// this code last billed on the 3rd passes, but with the code last billed on the 7th the check
    /// fails.
    /// </summary>
    public Verifier VorausgegangeneGesprächsleistung()
    {
      if (error)
      {
        return this;
      }

      var letzteGesprächsleistung = kontext.LetzteGesprächsleistungVorDatum(vertragsTyp, leistung.Datum.PlusDays(1),
        bsnr, andereNeueLeistungen);
      var letzteGnrLeistung =
        kontext.LetzteLeistungVorDatum(leistung.Code, vertragsTyp, bsnr, leistung.Datum.PlusDays(1),
          andereNeueLeistungen);

      if (letzteGesprächsleistung == IntDate.Null || letzteGnrLeistung >= letzteGesprächsleistung)
      {
        error = true;
        errorMessage = "Ziffer " + leistung.Code + " erfordert eine vorausgegangene Gesprächsleistung.";
      }

      return this;
    }
    
    /// <summary>
    /// Any service dated on or after the start of the rest period returned by the context is
    /// rejected.
    /// </summary>
    public Verifier NichtInRuhezeit()
    {
      if (error)
      {
        return this;
      }

      var startRuhezeit = kontext.GetStartRuhezeit();
      if (leistung.Datum >= startRuhezeit)
      {
        error = true;
        errorMessage = "Ziffer " + leistung.Code + " darf nicht während der Ruhezeit abgerechnet werden.";
      }

      return this;
    }
  }

  /// <summary>
  /// Code list shared by all contract subclasses, holding the code, the long and short text, and
  /// the sort order. The sort order does not follow code order; for example, 99604 sorts third and
  /// 99602 sorts sixth.
  /// </summary>
  protected static IEnumerable<VertragsLeistung> StandardLeistungen = new List<VertragsLeistung>
  {
    new ("99600", "Erstanamnese (mind. 60 Min), ab 12 Jahre", "Erstanamnese", 1),
    new ("99601", "Erstanamnese (mind. 40 Min), unter 12 Jahre", "Erstanamnese Kind", 2),
    new ("99602", "Repertorisation (mind. 10 Min)", "Repertorisation", 6),
    new ("99603", "Analyse (mind. 10 min)", "Analyse", 7),
    new ("99604", "Folgeanamnese (mind. 15 Min)", "Folgeanamnese 15 min", 3),
    new ("99605", "Folgeanamnese (mind. 30 Min)", "Folgeanamnese 30 min", 4),
    new ("99606", "Beratung (mind. 7 Min)", "Beratung", 5),
  };

  /// <summary>
  /// Each contract subclass supplies its own billable codes, for instance by returning or extending
  /// StandardLeistungen.
  /// </summary>
  public abstract IEnumerable<VertragsLeistung> Leistungen { get; }

}

/// <summary>
/// Plain holder for a billable code, its display texts and its position in lists.
/// </summary>
public class VertragsLeistung
{
  public VertragsLeistung(string kürzel, string text, string kurztext, int sortOrder)
  {
    Kürzel = kürzel;
    Text = text;
    Kurztext = kurztext;
    SortOrder = sortOrder;
  }

  public string Kürzel { get; set; }
  public string Text { get; set; }
  public string Kurztext { get; set; }
  public int SortOrder { get; set; }
}
