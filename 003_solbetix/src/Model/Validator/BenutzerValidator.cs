/*
 * Rejects a Benutzer whose Name is empty, reporting a fixed German message through
 * FluentValidation.
 */
using FluentValidation;

namespace solbetix.Model.Validator
{
    public class BenutzerValidator : AbstractValidator<Benutzer>
    {
        public BenutzerValidator()
        {
            RuleFor(benutzer => benutzer.Name)
                .NotEmpty()
                .WithMessage("Der Benutzername darf nicht leer sein.");
        }
    }
}
