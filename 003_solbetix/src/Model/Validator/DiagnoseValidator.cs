/*
 * Applies three non-empty checks to a Diagnose (Code, Datum and Qualifizierung) with
 * FluentValidation's default messages.
 */
using FluentValidation;

namespace solbetix.Model.Validator
{
    public class DiagnoseValidator : AbstractValidator<Diagnose>
    {
        public DiagnoseValidator()
        {
            RuleFor(d => d.Code).NotEmpty();
            RuleFor(d => d.Datum).NotEmpty();
            RuleFor(d => d.Qualifizierung).NotEmpty();
        }
    }
}
