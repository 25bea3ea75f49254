namespace solbetix.Model;

/// <summary>
/// How a Kostenträger was taken up, stored as an int in Kostenträger.KartenTyp: 0 not known, 1
/// entered by hand, 2 and 3 read from a KVK or an eGK.
/// </summary>
public enum KartenTyp
{
    Unbekannt = 0,
    Manuell = 1,
    KVK = 2,
    EGK = 3
}
