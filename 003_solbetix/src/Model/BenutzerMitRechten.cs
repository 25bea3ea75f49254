/*
 * Pairs a Benutzer with its BenutzerAcl entries and shows four of the permission codes (1 to 4) as
 * bool properties that can be bound. Setting one of these properties adds or removes the matching
 * ACL entry in Berechtigungen and then raises PropertyChanged. The Database constructor loads the
 * user and that user's entries, then sets the flags from those entries. Code 5 has no flag; it is
 * checked per Arzt id through the entry's Parameter.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using JetBrains.Annotations;

namespace solbetix.Model;

public class BenutzerMitRechten : INotifyPropertyChanged
{
    /// <summary>
    /// Copies the given entries into a new collection but leaves all four flags false. Clone sets
    /// the flags itself after calling this constructor.
    /// </summary>
    internal BenutzerMitRechten(Benutzer benutzer, IEnumerable<BenutzerAcl> berechtigungen)
    {
        Benutzer = benutzer;
        Berechtigungen =
            new ObservableCollection<BenutzerAcl>(berechtigungen);
    }

    /// <summary>
    /// Blank, active user with no entries and every flag false.
    /// </summary>
    public BenutzerMitRechten()
    {
        Benutzer = new Benutzer
        {
            Aktiv = true
        };
        Berechtigungen = new ObservableCollection<BenutzerAcl>();
    }

    /// <summary>
    /// Passes benutzer.Id on; if that Id is zero or negative, the given benutzer is dropped and a
    /// fresh active Benutzer is used instead.
    /// </summary>
    public BenutzerMitRechten(Database db, Benutzer benutzer): this(db, benutzer.Id, benutzer)
    {
    }

    private BenutzerMitRechten(Database db, int benutzerId, Benutzer? benutzer = null)
    {
        if (benutzerId > 0)
        {
            // The database is only read for the user when no Benutzer object was passed in.
            Benutzer = benutzer ?? db.Get<Benutzer>(benutzerId);
            Berechtigungen = new ObservableCollection<BenutzerAcl>(db.GetAll<BenutzerAcl>("benutzerid=" + benutzerId));
            // Each flag starts false, so only a code that is present gets past the setter's
            // equality check. The setter then finds the loaded entry and adds nothing.
            DarfDatenErfassen = Berechtigungen.Any(b => b.Berechtigung == 1);
            DarfAbrechnungErstellen = Berechtigungen.Any(b => b.Berechtigung == 2);
            DarfStatistikEinsehen = Berechtigungen.Any(b => b.Berechtigung == 3);
            DarfEinstellungenÄndern = Berechtigungen.Any(b => b.Berechtigung == 4);
        }
        else
        {
            Benutzer = new Benutzer
            {
                Aktiv = true
            };
            Berechtigungen = new ObservableCollection<BenutzerAcl>();
        }

    }

    /// <summary>
    /// Copies the Benutzer and every entry, then writes the backing fields directly. Going through
    /// the setters would try to add ACL entries again and raise events.
    /// </summary>
    public BenutzerMitRechten Clone()
    {
        return new BenutzerMitRechten(Benutzer.Clone(), Berechtigungen.Select(b => b.Clone()).ToList())
        {
            darfAbrechnungErstellen = darfAbrechnungErstellen, 
            darfEinstellungenÄndern = darfEinstellungenÄndern, 
            darfDatenErfassen = darfDatenErfassen, 
            darfStatistikEinsehen = darfStatistikEinsehen
        };
    }
    
    public Benutzer Benutzer { get; }

    public ObservableCollection<BenutzerAcl> Berechtigungen { get; }
    
    /// <summary>
    /// Turns all four flags on, which adds an entry for each of codes 1 to 4 that is missing.
    /// Entries that already exist are kept.
    /// </summary>
    public void SetDefaultBerechtigungen()
    {
        DarfDatenErfassen = true;
        DarfAbrechnungErstellen = true;
        DarfStatistikEinsehen = true; 
        DarfEinstellungenÄndern = true;
    }
    
    private bool darfDatenErfassen = false;
    public bool DarfDatenErfassen
    {
        get => darfDatenErfassen;
        set
        {
            // Returning early when nothing changes avoids raising a second notification.
            if (darfDatenErfassen == value) return;
            darfDatenErfassen = value;
            // When the flag is cleared, only this first entry with code 1 is removed.
            var firstOrDefault = Berechtigungen.FirstOrDefault(x => x.Berechtigung == 1);
            if (darfDatenErfassen)
            {
                if (firstOrDefault == null)
                {
                    // Uses Benutzer.Id as it is at the moment of the call, with parameter 0.
                    Berechtigungen.Add(new BenutzerAcl(this.Benutzer.Id, 1, 0));
                }
            }
            else
            {
                if (firstOrDefault != null)
                {
                    Berechtigungen.Remove(firstOrDefault);
                }
            }
            // Listeners are told about the change only after Berechtigungen has been updated.
            OnPropertyChanged();
        }
    }

    private bool darfAbrechnungErstellen = false;
    public bool DarfAbrechnungErstellen
    {
        get => darfAbrechnungErstellen;
        set
        {
            if (darfAbrechnungErstellen == value) return;
            darfAbrechnungErstellen = value;
            // Same pattern as DarfDatenErfassen, with code 2.
            var firstOrDefault = Berechtigungen.FirstOrDefault(x => x.Berechtigung == 2);
            if (darfAbrechnungErstellen)
            {
                if (firstOrDefault == null)
                {
                    Berechtigungen.Add(new BenutzerAcl(this.Benutzer.Id, 2, 0));
                }
            }
            else
            {
                if (firstOrDefault != null)
                {
                    Berechtigungen.Remove(firstOrDefault);
                }
            }
            OnPropertyChanged();
        }
    }

    private bool darfStatistikEinsehen = false;
    public bool DarfStatistikEinsehen
    {
        get => darfStatistikEinsehen;
        set
        {
            if (darfStatistikEinsehen == value) return;
            darfStatistikEinsehen = value;
            // Same pattern, with code 3.
            var firstOrDefault = Berechtigungen.FirstOrDefault(x => x.Berechtigung == 3);
            if (darfStatistikEinsehen)
            {
                if (firstOrDefault == null)
                {
                    Berechtigungen.Add(new BenutzerAcl(this.Benutzer.Id, 3, 0));
                }
            }
            else
            {
                if (firstOrDefault != null)
                {
                    Berechtigungen.Remove(firstOrDefault);
                }
            }
            OnPropertyChanged();
        }
    }

    private bool darfEinstellungenÄndern = false;
    public bool DarfEinstellungenÄndern
    {
        get => darfEinstellungenÄndern;
        set
        {
            if (darfEinstellungenÄndern == value) return;
            darfEinstellungenÄndern = value;
            // Same pattern, with code 4.
            var firstOrDefault = Berechtigungen.FirstOrDefault(x => x.Berechtigung == 4);
            if (darfEinstellungenÄndern)
            {
                if (firstOrDefault == null)
                {
                    Berechtigungen.Add(new BenutzerAcl(this.Benutzer.Id, 4, 0));
                }
            }
            else
            {
                if (firstOrDefault != null)
                {
                    Berechtigungen.Remove(firstOrDefault);
                }
            }
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Example: an entry with code 5 and Parameter 7 makes DarfZuArztWechseln(7) true and
    /// DarfZuArztWechseln(8) false.
    /// </summary>
    public bool DarfZuArztWechseln(int arztId)
    {
        return Berechtigungen.Any(b => b.Berechtigung == 5 && b.Parameter == arztId);
    }
    
    
    public event PropertyChangedEventHandler? PropertyChanged;

    [NotifyPropertyChangedInvocator]
    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
