/*
 * Holds a patient's id, name and number with a timestamp, and turns the time since that timestamp
 * into German relative text, notifying bindings when recalculated.
 */
using System;
using System.ComponentModel;
using solbetix.Model;

namespace solbetix.ViewModel
{
    public class PatientMRU : INotifyPropertyChanged
    {
        public PatientMRU()
        {
        }
        public PatientMRU(Patient patient)
        {
            PatId = patient.Id;
            PatName = patient.NameVorname;
            PatNr = patient.PatNr;
        }

        public void CalcZeit()
        {
            TimeSpan ts = DateTime.Now - Zeitpunkt;

            if(ts.TotalMinutes < 60) 
            {
                // Below one hour, ts.Minutes equals the whole elapsed minutes, so 90 seconds gives
                // 1.
                ZeitpunktText = ts.Minutes < 1 ? "gerade eben" :
                    ts.Minutes == 1 ? "vor einer Minute" : $"vor {ts.Minutes} Minuten";
            }
            else
            {
                // Hours are truncated, so 150 minutes gives 2.
                var tshours = (int)Math.Truncate(ts.TotalHours);

                ZeitpunktText = tshours == 1 ? "vor über einer Stunde" : $"vor über {tshours} Stunden";
            }
            
            // Setters raise no event, so the text refreshes only when CalcZeit is called.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ZeitpunktText)));
        }

        public int PatNr { get; set; }
        public string PatName { get; set; }
        public int PatId { get; set; }
        public DateTime Zeitpunkt { get; set; }
        public string ZeitpunktText { get; set; }

        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
