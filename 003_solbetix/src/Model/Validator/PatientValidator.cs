/*
 * Validates a Patient's identity, address and key dates with FluentValidation. Identity and
 * address fields must be non-empty, the patient number must be positive, and the birth date must
 * be valid and not in the future. A German postcode gets an extra five-digit check, and the
 * tracking dates only have to satisfy IsValid(true).
 */
using FluentValidation;

namespace solbetix.Model.Validator
{
    public class PatientValidator : AbstractValidator<Patient>
    {
        public PatientValidator()
        {
            #region Name+Adresse
            RuleFor(pat => pat.PatNr)
                .GreaterThan(0)
                .WithMessage("Bitte eine gültige Patientennummer angeben.");

            // Today passes the upper bound, while a date after IntDate.Today fails even when
            // IsValid() accepts it.
            RuleFor(pat => pat.Geburtsdatum)
                .Must(d => d.IsValid() && d <= IntDate.Today)
                .WithMessage("Bitte eine gültiges Geburtsdatum angeben.");

            RuleFor(pat => pat.Geschlecht)
                .NotEmpty()
                .WithMessage("Bitte ein Geschlecht angeben.");

            RuleFor(pat => pat.Vorname)
                .NotEmpty()
                .WithMessage("Bitte einen Vornamen angeben.");

            RuleFor(pat => pat.Nachname)
                .NotEmpty()
                .WithMessage("Bitte einen Nachnamen angeben.");

            RuleFor(pat => pat.Strasse)
                .NotEmpty()
                .WithMessage("Bitte eine Straße angeben.");

            // This NotEmpty rule holds for every country. For Land "D" the five-digit rule below
            // also applies, so an empty or null Plz fails both rules and yields two messages.
            RuleFor(pat => pat.Plz)
                .NotEmpty()
                .WithMessage("Bitte eine Postleitzahl angeben.");

            // This check runs only when Land is exactly "D". Leading and trailing spaces are
            // trimmed, so " 01067 " has five digits, parses to 1067 and passes, while "00000"
            // parses to 0 and "067" is too short, and both fail.
            RuleFor(pat => pat.Plz)
                .Must(plz => plz?.Trim().Length == 5 && int.TryParse(plz.Trim(), out int plzInt)
                        && plzInt > 0 && plzInt <= 99999)
                .When(pat => pat.Land == "D")
                .WithMessage("Bitte eine 5-stellige Postleitzahl angeben.");

            RuleFor(pat => pat.Ort)
                .NotEmpty()
                .WithMessage("Bitte einen Wohnort angeben.");

            RuleFor(pat => pat.Land)
                .NotEmpty()
                .WithMessage("Bitte eine Länderkennung angeben.");

            // All six tracking dates use IsValid(true), not the plain IsValid() used for the birth
            // date; what the flag permits is decided inside IsValid.
            RuleFor(pat => pat.Einschreibung)
                .Must(d => d.IsValid(true))
                .WithMessage("Bitte ein gültiges Einschreibedatum angeben.");

            RuleFor(pat => pat.Erstanamnese)
                .Must(d => d.IsValid(true))
                .WithMessage("Bitte ein gültiges Erstanamnesedatum angeben.");

            // ErsteLeistung, ExtEaDatum, LetzteKarteGelesen and LetzterBesuch set no WithMessage,
            // so their failures report FluentValidation's default message.
            RuleFor(pat => pat.ErsteLeistung)
                .Must(d => d.IsValid(true));

            RuleFor(pat => pat.ExtEaDatum)
                .Must(d => d.IsValid(true));

            RuleFor(pat => pat.LetzteKarteGelesen)
                .Must(d => d.IsValid(true));

            RuleFor(pat => pat.LetzterBesuch)
                .Must(d => d.IsValid(true));
            #endregion
        }
    }
}
