/*
 * Validates a Kostenträger. KassenNummer, KassenName and VersNummer must be filled in. VersArt,
 * BesPersGruppe and DmpKennzeichen must each equal the Kürzel of some entry in their static lookup
 * lists.
 */
using FluentValidation;
using System.Linq;

namespace solbetix.Model.Validator
{
    public class KostenträgerValidator : AbstractValidator<Kostenträger>
    {
        public KostenträgerValidator()
        {
            // WithMessage attaches only to Length(9), so an empty number gets NotEmpty's default
            // message as well; Length counts characters, not digits.
            RuleFor(kt => kt.KassenNummer)
                .NotEmpty()
                .Length(9)
                .WithMessage("Bitte eine 9-stellige Kassennummer (IK) angeben.");

            RuleFor(kt => kt.KassenName)
                .NotEmpty()
                .WithMessage("Der Kassenname darf nicht leer sein.");

            RuleFor(kt => kt.VersNummer)
                .NotEmpty()
                .WithMessage("Bitte eine gültige Versichertennummer angeben.");

            // The comparison is exact, so a Kürzel that differs only in case or surrounding spaces
            // is rejected.
            RuleFor(kt => kt.VersArt)
                .Must(x => Versichertenart.Versichertenarten.Any(va => va.Kürzel == x))
                .WithMessage("Bitte die Versichertenart angeben.");

            RuleFor(kt => kt.BesPersGruppe)
                .Must(x => BesonderePersonengruppe.BesonderePersonengruppen.Any(bp => bp.Kürzel == x))
                .WithMessage("Bitte Angaben zur besonderen Personengruppe machen.");

            RuleFor(kt => kt.DmpKennzeichen)
                .Must(x => DmpKennzeichen.AlleDmpKennzeichen.Any(dmp => dmp.Kürzel == x))
                .WithMessage("Bitte Angaben zum DMP-Kennzeichen machen.");
        }
    }
}
