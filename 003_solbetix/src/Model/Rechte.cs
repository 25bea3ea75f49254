namespace solbetix.Model;

/// <summary>
/// Names under which the first-run setup grants the main user every right: the four flag rights
/// of BenutzerAcl and, with the doctor id as Parameter, the change to that doctor.
/// </summary>
public static class Rechte
{
    public const int AdminmodusAnzeigeAendern = BenutzerAcl.Eingabe;
    public const int BenutzereinstellungenZurück = BenutzerAcl.Abrechnung;
    public const int DatenbackupAusführen = BenutzerAcl.Statistik;
    public const int AdminmodusAktivieren = BenutzerAcl.Einstellungen;
    public const int PraxisZugriff = BenutzerAcl.ArztWechsel;
}
