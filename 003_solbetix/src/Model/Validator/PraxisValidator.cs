/*
 * Checks a practice site: the BSNR must be exactly nine digits, and street, postcode and town must
 * be filled in. Name, Hausnr, Bundesland and the contact fields have no rule.
 */
using System.Text.RegularExpressions;
using FluentValidation;

namespace solbetix.Model.Validator
{
    public class PraxisValidator : AbstractValidator<Praxis>
    {
        public PraxisValidator()
        {
            // The BSNR is the site's nine-digit billing number.
            RuleFor(praxis => praxis.Bsnr)
                .Must(nr => nr != null && Regex.IsMatch(nr, "^[0-9]{9}$"))
                .WithMessage("Bitte eine 9-stellige BSNR angeben.");

            RuleFor(praxis => praxis.Strasse)
                .NotEmpty()
                .WithMessage("Bitte eine Straße angeben.");

            // The postcode is only checked for being non-blank, not for its length or digits.
            RuleFor(praxis => praxis.Plz)
                .NotEmpty()
                .WithMessage("Bitte eine Postleitzahl angeben.");

            RuleFor(praxis => praxis.Ort)
                .NotEmpty()
                .WithMessage("Bitte einen Ort angeben.");
        }
    }
}
