/*
 * Checks a doctor: both names must be given, and the LANR must consist of exactly nine digits with
 * nothing else around them.
 */
using System.Text.RegularExpressions;
using FluentValidation;

namespace solbetix.Model.Validator
{
    public class ArztValidator : AbstractValidator<Arzt>
    {
        public ArztValidator()
        {
            // NotEmpty also fails for a name made only of spaces.
            RuleFor(arzt => arzt.Nachname)
                .NotEmpty()
                .WithMessage("Bitte einen Nachnamen angeben.");

            RuleFor(arzt => arzt.Vorname)
                .NotEmpty()
                .WithMessage("Bitte einen Vornamen angeben.");

            // The LANR is the doctor's nine-digit billing number.
            RuleFor(arzt => arzt.Lanr)
                .Must(nr => nr != null && Regex.IsMatch(nr, "^[0-9]{9}$"))
                .WithMessage("Bitte eine 9-stellige LANR angeben.");
        }
    }
}
