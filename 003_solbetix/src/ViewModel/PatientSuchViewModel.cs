/*
 * Patient search view model for a WPF screen: every change to PatSuchText runs StarteSuche, which
 * picks a database query from the shape of the text (patient number, birth date, insurance number,
 * or surname with optional first name plus phonetic matching), drops inactive patients and exposes
 * the result as a collection view. Commands get the chosen Patient as their parameter and mostly
 * report back through events; only lock and unlock write to Db themselves. The column settings are
 * one static object shared by all instances, loaded once from suche.xml and reloaded after the
 * column dialog is confirmed. Sorting remembers the last column to toggle between ascending and
 * descending.
 */
using solbetix.Konfig;
using solbetix.Model;
using solbetix.Util;
using VELMEDOR.Core.View;
using VELMEDOR.Core.ViewModel;
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Data;

namespace solbetix.ViewModel
{
    public class PatientSuchViewModel : DbViewModel
    {
        public delegate void PatientAusgewähltEvent(int patientId);
        /// <summary>
        /// The first argument is the patient that goes away in the merge and the second the one
        /// that remains, as chosen in the merge dialog.
        /// </summary>
        public delegate void PatientenZusammengeführtEvent(Patient gelöschterPatíent, Patient aufnehmenderPatient);

        public RelayCommand ErweiterteSucheCommand { get; }
        public RelayCommand SortListCommand { get; }
        public RelayCommand PatientÖffnenCommand { get; }
        public RelayCommand PatientSperrenCommand { get; }
        public RelayCommand PatientAktivierenCommand { get; }
        public RelayCommand PatientZusammenführenCommand { get; }
        public RelayCommand PatientLöschenCommand { get; }
        public RelayCommand SpaltenAuswählenCommand { get; }
        public SucheSpaltenSettings SpaltenSettings => spaltenSettings;

        public event PatientAusgewähltEvent PatientAusgewählt;
        /// <summary>
        /// Carries only the patient id; nothing is deleted here, the handler must do the deletion.
        /// </summary>
        public event PatientAusgewähltEvent PatientLöschenRequested;
        /// <summary>
        /// Raised only after the new Gesperrt value has been saved through Db.
        /// </summary>
        public event PatientAusgewähltEvent PatientSperreGeändert;
        public event PatientenZusammengeführtEvent PatientenZusammengeführt;
        public event EventHandler ErweiterteSucheRequested;
        public event EventHandler SelPatientChanged;
        public event EventHandler SpaltenChanged;

        /// <summary>
        /// Static, so every search view model shares the same settings; it is created and loaded in
        /// the static constructor.
        /// </summary>
        private static readonly SucheSpaltenSettings spaltenSettings;

        public PatientSuchViewModel()
        {
            ErweiterteSucheCommand = new RelayCommand(ErweiterteSucheExecute);
            SortListCommand = new RelayCommand(SortListExecute);
            PatientÖffnenCommand = new RelayCommand(PatientÖffnenExecute);
            // The canExecute predicates cast the parameter to Patient, so the command parameter
            // must be a non-null Patient; activating is enabled only for locked patients and
            // locking only for unlocked ones.
            PatientAktivierenCommand = new RelayCommand(PatientAktivierenExecute, pat => ((Patient)pat).Gesperrt);
            PatientSperrenCommand = new RelayCommand(PatientSperrenExecute, pat => !((Patient)pat).Gesperrt);
            PatientLöschenCommand = new RelayCommand(PatientLöschenExecute);
            SpaltenAuswählenCommand = new RelayCommand(SpaltenAuswählenExecute);
            PatientZusammenführenCommand = new RelayCommand(PatientZusammenführenExecute);
        }

        private void PatientZusammenführenExecute(object obj)
        {
            // The dialog view model is disposed by the using block after the dialog closes,
            // whatever its result.
            using (var dlg = new PatientZusammenführenViewModel())
            {
                Patient pat = (Patient)obj;
                dlg.PatientA = pat;
                dlg.View = ViewService.CreateView(View, "PatientZusammenführenWindow");
                if (dlg.View.ShowDialog() == true)
                {
                    // If PatientABehalten is set, B is reported as removed and A as receiving;
                    // otherwise the roles are swapped. Nothing is raised when the dialog is
                    // cancelled.
                    PatientenZusammengeführt?.Invoke(dlg.PatientABehalten ? dlg.PatientB : dlg.PatientA, dlg.PatientABehalten ? dlg.PatientA : dlg.PatientB);
                }
            }
        }

        static PatientSuchViewModel()
        {
            // Uses the same file that SpaltenAuswählenExecute hands to the column dialog, so both
            // read and write one configuration.
            spaltenSettings = new SucheSpaltenSettings(Path.Combine(App.KonfigDir, "suche.xml"));
            spaltenSettings.Load();
        }

        private void SpaltenAuswählenExecute(object obj)
        {
            ViewModelBase dlg = new SuchListeKonfigViewModel(Path.Combine(App.KonfigDir, "suche.xml"));
            dlg.Title = "Patientensuche: Spalten auswählen";
            // The main window, not this view model's View, is used as the dialog owner.
            dlg.View = ViewService.CreateView(System.Windows.Application.Current.MainWindow as IViewBase, "SuchListeKonfigWindow");
            if (dlg.View.ShowDialog() == true)
            {
                // The dialog writes the file; reloading the shared settings makes the new columns
                // visible to every instance before SpaltenChanged is raised.
                spaltenSettings.Load();
                SpaltenChanged?.Invoke(this, EventArgs.Empty);
            }
            // The IsOpen setter ignores unchanged values, so setting false then true always raises
            // two change notifications and bound UI sees IsOpen become true again even if it
            // already was.
            IsOpen = false;
            IsOpen = true;
        }

        private void PatientLöschenExecute(object obj)
        {
            if (CheckIfNurSuchenModus())
            {
                return;
            }
            Patient pat = (Patient)obj;
            if (MessageBox($"Soll der Patient {pat.Nachname}, {pat.Vorname} wirklich gelöscht werden?",
                "Bestätigen", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }
            // Confirmation only; the actual removal is left to the PatientLöschenRequested
            // handler.
            PatientLöschenRequested?.Invoke(pat.Id);
        }

        private void PatientSperrenExecute(object obj)
        {
            if (CheckIfNurSuchenModus())
            {
                return;
            }
            Patient pat = (Patient)obj;
            if (MessageBox($"Soll der Patient {pat.Nachname}, {pat.Vorname} wirklich gesperrt werden?",
                "Bestätigen", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }
            // The flag is set on the shown object and saved at once, so the list reflects the lock
            // without a new search.
            pat.Gesperrt = true;
            Db.SaveObject(pat);
            PatientSperreGeändert?.Invoke(pat.Id);
        }

        private void PatientAktivierenExecute(object obj)
        {
            if (CheckIfNurSuchenModus())
            {
                return;
            }

            // Unlike locking, unlocking asks for no confirmation.
            Patient pat = (Patient)obj;
            pat.Gesperrt = false;
            Db.SaveObject(pat);
            PatientSperreGeändert?.Invoke(pat.Id);
        }

        /// <summary>
        /// Returns true after showing an error when NurSuchenModus is set; callers must abort on
        /// true.
        /// </summary>
        private bool CheckIfNurSuchenModus()
        {
            if (NurSuchenModus)
            {
                MessageBox("Diese Aktion ist im aktuellen Kontext nicht zulässig.", "Fehler",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return true;
            }
            return false;
        }

        private void PatientÖffnenExecute(object obj)
        {
            if (CheckIfNurSuchenModus())
            {
                return;
            }
            Patient pat = (Patient)obj;
            PatientAusgewählt?.Invoke(pat.Id);
        }

        /// <summary>
        /// Holds the sorted column index plus one while that column is sorted ascending, and 0
        /// otherwise. Example: clicking column 2 stores 3 and sorts ascending; clicking it again
        /// sees 3, sorts descending and stores 0; a third click sorts ascending again.
        /// </summary>
        int lastSortCol = 0;

        private void SortListExecute(object obj)
        {
            if (Suchergebnis == null)
            {
                return;
            }

            // The command parameter must be a boxed int holding one of the Spalte constants. An
            // unknown index matches no case: the sort stays as it was, but lastSortCol is still
            // updated.
            int columnIndex = (int)obj;
            var sortOrder = (columnIndex + 1 == lastSortCol) ? ListSortDirection.Descending : ListSortDirection.Ascending;
            lastSortCol = sortOrder == ListSortDirection.Descending ? 0 : columnIndex + 1;

            switch (columnIndex)
            {
                case SpaltePatNr:
                    // Clearing before adding keeps exactly one sort key, so the previous column's
                    // sort does not act as a secondary key.
                    Suchergebnis.SortDescriptions.Clear();
                    Suchergebnis.SortDescriptions.Add(new SortDescription("PatNr", sortOrder));
                    break;
                case SpalteName:
                    Suchergebnis.SortDescriptions.Clear();
                    Suchergebnis.SortDescriptions.Add(new SortDescription("NameVornameMitTitel", sortOrder));
                    break;
                case SpalteGeburtsdatum:
                    Suchergebnis.SortDescriptions.Clear();
                    Suchergebnis.SortDescriptions.Add(new SortDescription("Geburtsdatum", sortOrder));
                    break;
                case SpalteGeschlecht:
                    Suchergebnis.SortDescriptions.Clear();
                    Suchergebnis.SortDescriptions.Add(new SortDescription("Geschlecht", sortOrder));
                    break;
                case SpalteWohnort:
                    Suchergebnis.SortDescriptions.Clear();
                    Suchergebnis.SortDescriptions.Add(new SortDescription("Ort", sortOrder));
                    break;
                case SpalteKostenträger:
                    Suchergebnis.SortDescriptions.Clear();
                    Suchergebnis.SortDescriptions.Add(new SortDescription("Kostenträger", sortOrder));
                    break;
                case SpalteVersNr:
                    Suchergebnis.SortDescriptions.Clear();
                    Suchergebnis.SortDescriptions.Add(new SortDescription("VersNummer", sortOrder));
                    break;
                case SpalteVertragstyp:
                    Suchergebnis.SortDescriptions.Clear();
                    Suchergebnis.SortDescriptions.Add(new SortDescription("VertragsTyp", sortOrder));
                    break;
                case SpalteErstanamnese:
                    Suchergebnis.SortDescriptions.Clear();
                    Suchergebnis.SortDescriptions.Add(new SortDescription("Erstanamnese", sortOrder));
                    break;
                case SpalteLetzterBesuch:
                    Suchergebnis.SortDescriptions.Clear();
                    Suchergebnis.SortDescriptions.Add(new SortDescription("LetzterBesuch", sortOrder));
                    break;
                case SpalteKarteGelesen:
                    Suchergebnis.SortDescriptions.Clear();
                    Suchergebnis.SortDescriptions.Add(new SortDescription("LetzteKarteGelesen", sortOrder));
                    break;
                case SpalteBehandler:
                    Suchergebnis.SortDescriptions.Clear();
                    // Sorts by the stored BehandlerId value, not by any displayed name.
                    Suchergebnis.SortDescriptions.Add(new SortDescription("BehandlerId", sortOrder));
                    break;
                case SpalteStartRuhezeit:
                    Suchergebnis.SortDescriptions.Clear();
                    // The rest-period column is ordered by the ErsteLeistung property.
                    Suchergebnis.SortDescriptions.Add(new SortDescription("ErsteLeistung", sortOrder));
                    break;
            }
        }

        private void ErweiterteSucheExecute(object obj)
        {
            ErweiterteSucheRequested?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Column numbers are 1-based, running from 1 to 13; SortListExecute switches on these
        /// values.
        /// </summary>
        public const int SpaltePatNr = 0 + 1;
        public const int SpalteName = 1 + 1;
        public const int SpalteGeburtsdatum = 2 + 1;
        public const int SpalteGeschlecht = 3 + 1;
        public const int SpalteWohnort = 4 + 1;
        public const int SpalteKostenträger = 5 + 1;
        public const int SpalteVersNr = 6 + 1;
        public const int SpalteVertragstyp = 7 + 1;
        public const int SpalteErstanamnese = 8 + 1;
        public const int SpalteLetzterBesuch = 9 + 1;
        public const int SpalteKarteGelesen = 10 + 1;
        public const int SpalteBehandler = 11 + 1;
        public const int SpalteStartRuhezeit = 12 + 1;

        /// <summary>
        /// Most recently opened patient first, kept in that order by AddToMRU.
        /// </summary>
        public ObservableCollection<PatientMRU> ZuletztAufgerufenePatienten { get; } = new ObservableCollection<PatientMRU>();

        private ICollectionView suchergebnis = null;
        private string patSuchText = String.Empty;
        private bool isOpen = false;
        private bool phonetischeSuche = true;
        private Patient selPatient = null;
        private bool zeigeErweiterteSuche = false;
        /// <summary>
        /// Null while the search text is empty; each new search replaces the view, so a sort set
        /// earlier through SortListCommand does not carry over.
        /// </summary>
        public ICollectionView Suchergebnis
        {
            get
            {
                return suchergebnis;
            }
            set
            {
                if (value == suchergebnis) { return; }
                suchergebnis = value;
                OnPropertyChanged(nameof(Suchergebnis));
            }
        }

        public string PatSuchText
        {
            get
            {
                return patSuchText;
            }
            set
            {
                if (patSuchText == value) { return; }
                patSuchText = value;
                OnPropertyChanged(nameof(PatSuchText));
                // Every change runs a new database search immediately, including each keystroke
                // from a bound text box.
                StarteSuche();
            }
        }

        /// <summary>
        /// Uppercases only a leading lowercase ä, ö or ü, e.g. "ärger" becomes "Ärger" while
        /// "meier" stays as typed; null and empty input come back unchanged. SQLite's built-in LIKE
        /// folds case only for ASCII letters, so umlauts would otherwise miss names that start with
        /// a capital umlaut.
        /// </summary>
        string FirstCharUppercaseUmlaut(string? s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return s;
            }

            var firstChar = s.FirstOrDefault();
            if (firstChar == 'ü' || firstChar == 'ä' || firstChar == 'ö')
            {
                var replacedChar = char.ToUpper(firstChar, CultureInfo.CurrentCulture);
                return replacedChar + s.Substring(1);
            }
            return s;
        }

        public void StarteSuche()
        {
            // Clears the result without touching IsOpen.
            if (String.IsNullOrEmpty(patSuchText))
            {
                Suchergebnis = null;
                return;
            }

            List<Patient> pl;

            if (patSuchText.All(char.IsDigit))
            {
                // All digits means an exact patient number match; the text is passed as a
                // parameter, not spliced into the SQL.
                pl = Db.GetAll<Patient>("patnr=@patnr", new[] { new SqliteParameter("@patnr", patSuchText) }).OrderBy(p => p.PatNr).ToList();
                IsOpen = true;
            }
            else
            {
                // A single non-digit character starts no query and leaves the previous result in
                // place.
                if (patSuchText.Length < 2)
                {
                    return;
                }

                IsOpen = true;

                char first = char.ToLowerInvariant(patSuchText[0]);

                // A dot plus a successful IntDate parse selects the birth date search; the parsed
                // Value, not the raw text, goes into the SQL.
                if ((patSuchText.Contains('.')) && (IntDate.TryParse(patSuchText, out IntDate suchGebdat)))
                {
                    pl = Db.GetAll<Patient>($"geburtsdatum={suchGebdat.Value}").OrderBy(p => p.Nachname).ToList();
                }
                else if (first >= 'a' && first <= 'z' && patSuchText.Substring(1).All(char.IsDigit))
                {
                    // One letter followed only by digits, e.g. "A123456789", is matched exactly
                    // against versnummer using the text as typed; the lowercasing above only
                    // serves the letter check.
                    pl = Db.GetAll<Patient>("versnummer=@versnummer", new[] { new SqliteParameter("@versnummer", patSuchText) }).OrderBy(p => p.Nachname).ToList();
                }
                else
                {
                    string nachname, vorname, sql;
                    var parameter = new List<SqliteParameter>();
                    if (patSuchText.Contains(','))
                    {
                        // Split on a comma always yields at least two parts, so collection[1]
                        // exists; parts after the second comma are ignored. Example: "Müller,
                        // Hans" gives nachname "Müller" and vorname "Hans".
                        var collection = patSuchText.Split(',');
                        nachname = FirstCharUppercaseUmlaut(collection[0].Trim());
                        vorname = FirstCharUppercaseUmlaut(collection[1].Trim());
                        sql = "(nachname like @nachname";
                        // The trailing % turns LIKE into a prefix match, so "Mül" finds "Müller".
                        parameter.Add(new SqliteParameter("@nachname", nachname + "%"));
                        // "Müller," leaves the first name empty, and then only the surname is
                        // filtered.
                        if (!string.IsNullOrEmpty(vorname))
                        {
                            sql += " and vorname like @vorname";
                            parameter.Add(new SqliteParameter("@vorname", vorname + "%"));
                        }
                        sql += ")";
                    }
                    else
                    {
                        nachname = FirstCharUppercaseUmlaut(patSuchText);
                        vorname = String.Empty;
                        sql = "(nachname like @nachname)";
                        parameter.Add(new SqliteParameter("@nachname", nachname + "%"));
                    }

                    if (phonetischeSuche)
                    {
                        // The Kölner Phonetik code of the typed surname is compared for equality,
                        // after ß has been replaced with s.
                        string psNachname = KölnerPhonetik.Get(nachname.Replace('ß', 's'));

                        sql += " or (nachnamephonetisch=@nachnamephonetisch";
                        parameter.Add(new SqliteParameter("@nachnamephonetisch", psNachname));
                        if (!String.IsNullOrEmpty(vorname))
                        {
                            // Reuses @vorname, which was added above whenever vorname is
                            // non-empty, so no second parameter is needed.
                            sql += " and vorname like @vorname";
                        }
                        sql += ")";
                    }

                    // Sorting by surname and first name first gives the order that the stable
                    // similarity sort keeps for ties.
                    pl = Db.GetAll<Patient>(sql, parameter).OrderBy(p => p.Nachname).ThenBy(p => p.Vorname).ToList();

                    // Candidate surnames are cut to the typed length, so the distance compares the
                    // typed prefix with the same prefix of each name rather than whole names.
                    int maxlen = nachname.Length;
                    Levenshtein leven = new Levenshtein(nachname);
                    if (phonetischeSuche)
                    {
                        // Up to 5 typed letters allow a distance of 2, longer input allows 3; e.g.
                        // for "Maier" a candidate whose prefix has distance 3 is dropped.
                        int maxLevenshtienDist = (maxlen <= 5) ? 2 : 3;

                        // zu starke Abweichungen eliminieren
                        for (int i = pl.Count - 1; i >= 0; i--)
                        {
                            // The loop runs backwards so RemoveAt does not shift entries that have
                            // not been checked yet; without phonetic search no rows are removed
                            // here, they are only reordered.
                            Patient pat = pl[i];
                            var comp = pat.Nachname.Length < maxlen ? pat.Nachname : pat.Nachname.Substring(0, maxlen);

                            if (leven.DistanceFrom(comp) > maxLevenshtienDist)
                            {
                                pl.RemoveAt(i);
                            }
                        }
                    }

                    // nach Ähnlichkeit sortieren; OrderBy is stable, so equally similar names keep
                    // the surname/first-name order
                    pl = pl.OrderBy(p =>
                    {
                        // Same truncation as the filter, so sorting and filtering use the same
                        // distance.
                        var cmp = p.Nachname.Length < maxlen ? p.Nachname : p.Nachname.Substring(0, maxlen);
                        return leven.DistanceFrom(cmp);
                    }).ToList();
                }
            }
            // A deleted patient is kept inactive and found no more.
            pl.RemoveAll(p => !p.Aktiv);
            // The fresh list gets its own default view, which has no sort descriptions yet.
            Suchergebnis = CollectionViewSource.GetDefaultView(pl);
        }

        public bool SearchNow()
        {
            // Only a patient number search with exactly one hit opens the patient directly; an
            // empty text passes the digit test but finds Suchergebnis null.
            if (PatSuchText.All(char.IsDigit) && suchergebnis != null)
            {
                var count = suchergebnis.Cast<object>().Count();
                if (count == 1)
                {
                    PatientAusgewählt?.Invoke(suchergebnis.Cast<Patient>().First().Id);
                    // Clearing the text runs StarteSuche again through the setter, which sets
                    // Suchergebnis to null.
                    PatSuchText = String.Empty;
                    return true;
                }
            }
            // False tells the caller that nothing was opened and it has to handle the input
            // itself.
            return false;
        }

        public void AddToMRU(Patient patient)
        {
            // Entries are matched by patient id, so a patient appears at most once in the list.
            PatientMRU mru = ZuletztAufgerufenePatienten.FirstOrDefault(x => x.PatId == patient.Id);

            PatientMRU newItem;
            if (mru != null)
            {
                // An existing entry is reused and moved to the front rather than recreated; the
                // list is not capped by this method.
                newItem = mru;
                ZuletztAufgerufenePatienten.Remove(mru);
            }
            else
            {
                newItem = new PatientMRU(patient);
            }

            // The timestamp is refreshed before CalcZeit so the derived time uses the new access
            // time.
            newItem.Zeitpunkt = DateTime.Now;
            newItem.CalcZeit();

            if (ZuletztAufgerufenePatienten.Count == 0)
            {
                ZuletztAufgerufenePatienten.Add(newItem);
            }
            else
            {
                ZuletztAufgerufenePatienten.Insert(0, newItem);
            }
        }

        public bool IsOpen
        {
            get
            {
                return isOpen;
            }
            set
            {
                // Every search that runs a query sets this to true; StarteSuche never sets it to
                // false.
                if (isOpen == value) { return; }
                isOpen = value;
                OnPropertyChanged(nameof(IsOpen));
            }
        }

        public bool PhonetischeSuche
        {
            get
            {
                return phonetischeSuche;
            }
            set
            {
                if (phonetischeSuche == value) { return; }
                phonetischeSuche = value;
                OnPropertyChanged(nameof(PhonetischeSuche));
                // Switching the mode reruns the search with the current text, so the list matches
                // the new setting at once.
                StarteSuche();
            }
        }

        public Patient SelPatient
        {
            get
            {
                return selPatient;
            }
            set
            {
                if (selPatient == value) { return; }
                selPatient = value;
                OnPropertyChanged(nameof(SelPatient));
                // SelPatientChanged is raised after PropertyChanged and only when the reference
                // actually changes.
                SelPatientChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public void NotifyPatientAusgewählt()
        {
            // Does nothing without a selection; otherwise the event fires before the search text,
            // and with it the result list, is cleared.
            if (SelPatient == null) { return; }
            PatientAusgewählt?.Invoke(SelPatient.Id);
            PatSuchText = string.Empty;
        }

        public bool ZeigeErweiterteSuche
        {
            get
            {
                return zeigeErweiterteSuche;
            }
            set
            {
                if (zeigeErweiterteSuche == value) { return; }
                zeigeErweiterteSuche = value;
                OnPropertyChanged(nameof(ZeigeErweiterteSuche));
            }
        }

        /// <summary>
        /// When true, opening, deleting, locking and unlocking show an error instead; column
        /// selection, sorting and merging are not checked against it.
        /// </summary>
        public bool NurSuchenModus { get; set; }
    }
}
