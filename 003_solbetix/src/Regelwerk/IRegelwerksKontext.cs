using solbetix.Model;

namespace solbetix.Regelwerk;

/// <summary>
/// What the rule sets ask about a patient's treatment history (PatientTabViewModel answers it).
/// andereNeueLeistungen are services entered together with the one checked and not saved yet;
/// they count as well.
/// </summary>
public interface IRegelwerksKontext
{
  int GetAnzahlLeistungen(string gnr, string vertragsTyp, string bsnr, IntDate datumVon, IntDate datumBis,
    IEnumerable<Leistung> andereNeueLeistungen);

  bool WirdInVertretungBehandelt(IntDate refDatum);

  bool ErstAnamneseExistiert(string vertragsTyp, IntDate vorDatum, IEnumerable<Leistung> andereNeueLeistungen);

  IntDate LetzteGesprächsleistungVorDatum(string vertragsTyp, IntDate datum, string bsnr,
    IEnumerable<Leistung> andereNeueLeistungen);

  IntDate LetzteLeistungVorDatum(string gnr, string vertragsTyp, string bsnr, IntDate datum,
    IEnumerable<Leistung> andereNeueLeistungen);

  /// <summary>
  /// IntDate.Max when the contract has no rest period.
  /// </summary>
  IntDate GetStartRuhezeit();
}
