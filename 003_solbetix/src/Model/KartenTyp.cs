namespace solbetix.Model;

/// <summary>
/// How a Kostenträger was taken up, stored as an int in Kostenträger.KartenTyp: 0 not known, 1
/// entered by hand.
/// </summary>
public enum KartenTyp
{
    Unbekannt = 0,
    Manuell = 1
}
