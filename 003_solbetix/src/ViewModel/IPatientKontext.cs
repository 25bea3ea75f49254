using System.Collections.ObjectModel;
using solbetix.Model;

namespace solbetix.ViewModel
{
    /// <summary>
    /// What a Schein in the treatment history needs from the patient tab that shows it.
    /// </summary>
    public interface IPatientKontext
    {
        Patient Patient { get; }

        IAbrechnungsKontext AbrechnungsKontext { get; }

        Regelwerk.IRegelwerksKontext RegelwerksKontext { get; }

        ObservableCollection<Dauerdiagnose> Dauerdiagnosen { get; }

        void LeistungHinzugefügt(Leistung leistung);

        void DiagnoseHinzugefügt(Diagnose diagnose);
    }
}
