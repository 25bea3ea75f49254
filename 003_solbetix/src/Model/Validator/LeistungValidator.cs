/*
 * Checks a Leistung: a valid Datum, non-empty Code and VertragsTyp, and user, Arzt and Schein ids
 * above zero, each failure with its own German message.
 */
using FluentValidation;

namespace solbetix.Model.Validator
{
    public class LeistungValidator : AbstractValidator<Leistung>
    {
        public LeistungValidator()
        {
            // Unlike the Einschreibung and birth-date rules, this has no upper bound, so a future
            // date passes as long as IsValid() accepts it.
            RuleFor(l => l.Datum)
                .Must(d => d.IsValid())
                .WithMessage("Bitte ein gültites Datum angeben");

            RuleFor(l => l.Code)
                .NotEmpty()
                .WithMessage("Bitte eine Leistungsziffer angeben");

            RuleFor(l => l.BenutzerId)
                .GreaterThan(0)
                .WithMessage("Es wurde keine Benutzer-ID angegeben");

            RuleFor(l => l.ArztId)
                .GreaterThan(0)
                .WithMessage("Es wurde keine Arzt-ID angegeben");

            RuleFor(l => l.ScheinId)
                .GreaterThan(0)
                .WithMessage("Es wurde keine Schein-ID angegeben");

            RuleFor(l => l.VertragsTyp)
                .NotEmpty()
                .WithMessage("Es wurde kein Vertragstyp angegeben");
        }
    }
}
