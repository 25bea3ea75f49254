/*
 * Requires Code, Datum and Qualifizierung of a Dauerdiagnose to be non-empty, using
 * FluentValidation's default messages.
 */
using FluentValidation;

namespace solbetix.Model.Validator
{
    public class DauerdiagnoseValidator : AbstractValidator<Dauerdiagnose>
    {
        public DauerdiagnoseValidator()
        {
            RuleFor(d => d.Code).NotEmpty();
            RuleFor(d => d.Datum).NotEmpty();
            RuleFor(d => d.Qualifizierung).NotEmpty();
        }
    }
}
