/*
 * Dialog view model for editing one patient loaded by id. OK runs the view's validation, then the
 * model's validation, then handles a changed patient number. A changed number asks for
 * confirmation once per dialog and is refused if another patient already has it. After that the
 * patient is saved and the dialog closes.
 */
using VELMEDOR.Core.View;
using VELMEDOR.Core.ViewModel;
using solbetix.Model;

namespace solbetix.ViewModel;

public class PatientBearbeitenViewModel : DbDialogViewModel
{
    public Patient Patient { get; set; }

    private readonly int origPatNr;
    private bool warnPatNr;
    
    public const string ViewName = "PatientBearbeitenWindow";
    
    public PatientBearbeitenViewModel(int patId)
    {
        Patient = Db.Get<Patient>(patId)!;
        // A gender value with any lowercase letter is stored in upper case.
        if (Patient.Geschlecht.Any(char.IsLower))
            Patient.Geschlecht = Patient.Geschlecht.ToUpper();        
        // The loaded number is kept, so OK can tell whether the user changed it.
        origPatNr = Patient.PatNr;
    }

    protected override void OkCommandExecute(object? o)
    {
        if (View is IViewValidation validation && validation.HasValidationErrors())
        {
            MessageBox("Bitte überprüfen Sie Ihre Eingaben.", "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        Patient.ValidationEnabled = true;
        // Makes the bindings read every error, so an invalid field shows why OK did nothing.
        Patient.TriggerAllPropertiesChanged();
        var validationResult = Patient.GetValidationResult();
        if (!validationResult.IsValid)
            return;

        if (origPatNr != Patient.PatNr)
        {
            // The question comes only on the first OK with a changed number. After any answer,
            // later OK clicks skip it and go straight to the uniqueness check.
            if (!warnPatNr)
            {
                warnPatNr = true;
                var ret = MessageBox(
                    $"Sind Sie sicher, dass Sie die Patienten-Nummer dieses Patienten verändern möchten?",
                    "Bestätigen",
                    MessageBoxButton.YesNo, MessageBoxImage.Question);

                if (ret != MessageBoxResult.Yes)
                    return;
            }
            
            // This runs only when the number differs from the loaded one. A count above zero
            // therefore means another record already has the new number.
            var cntPatNr = Db.ExecuteScalar($"select count(*) from patient where patnr={Patient.PatNr}");
            if (cntPatNr > 0)
            {
                MessageBox($"Die Patienten-Nummer {Patient.PatNr} ist bereits vergeben!", "Fehler",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return;    
            }
        }

        Db.SaveObject(Patient);
        View!.DialogResult = true;
    }
}
