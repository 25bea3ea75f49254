/*
 * Checks an Einschreibung: Datum must be valid and not later than IntDate.Today, so today passes;
 * VertragsTyp must be non-empty; and both ids must be above zero.
 */
using FluentValidation;

namespace solbetix.Model.Validator
{
    public class EinschreibungValidator : AbstractValidator<Einschreibung>
    {
        public EinschreibungValidator()
        {
            RuleFor(e => e.Datum)
                .Must(d => d.IsValid() && d <= IntDate.Today);

            RuleFor(e => e.VertragsTyp)
                .NotEmpty();

            RuleFor(e => e.KostenträgerId)
                .GreaterThan(0);

            RuleFor(e => e.PatientId)
                .GreaterThan(0);
        }
    }
}
