/*
 * Defines the fixed groups of actions a key can be assigned to, each action with its standard key.
 * KeyBindingManager walks Groups and their Actions in this order to build one binding per action.
 * It writes each group's Id and each action's Id into the user's file, and finds an action by that
 * pair of ids. The private constructor means no other groups can exist.
 */
using System.Collections.Generic;
using System.Windows.Input;

namespace solbetix.KeyBindings
{
    /// <summary>
    /// A group of actions that are handled in one place (main window, patient tab, a dialog). One key
    /// may be bound once per group.
    /// </summary>
    public class AppAction
    {
        /// <summary>
        /// Actions given no key number get 0 (Key.None), so they have no key until the user assigns
        /// one. F4 here and F4 in GroupCommon do not clash, because keys are looked up only within
        /// one group.
        /// </summary>
        public static readonly AppAction GroupMain = new AppAction("main", "Hauptfenster",
            new KeyAction("patsuchen", "Patient suchen", (int)Key.F3),
            new KeyAction("arztwechsel", "Arzt wechseln", (int)Key.F4),
            new KeyAction("paterfassen", "Patient mit Karte erfassen", (int)Key.F5),
            new KeyAction("patmanuellerfassen", "Patient manuell erfassen", (int)Key.F6),
            new KeyAction("tagesliste", "Tagesliste", (int)Key.F7),
            new KeyAction("todoliste", "To-do-Liste", (int)Key.F8),
            new KeyAction("einstellungen", "Einstellungen", (int)Key.F9),
            new KeyAction("neueabrechnung", "Neue Abrechnung"),
            new KeyAction("alteabrechnungen", "Alte Abrechnungen"),
            new KeyAction("statistik", "Abrechnungsstatistik"),
            new KeyAction("ruhezeit", "Ruhezeiten-Tool"),
            new KeyAction("hilfe", "Hilfe", (int)Key.F1),
            new KeyAction("verschlüsselungsanleitung", "Verschlüsselungsanleitung"),
            new KeyAction("datensicherung", "Backup"),
            new KeyAction("abmelden", "Abmelden"));

        /// <summary>
        /// Alt+L is used here for a new service and in GroupNeueDiagnose for the left side; each
        /// group's keys are looked up on their own.
        /// </summary>
        public static readonly AppAction GroupPatient = new AppAction("patient", "Patient",
            new KeyAction("neuediagnose", "Neue Diagnose", (int)Key.D, (int)ModifierKeys.Alt),
            new KeyAction("neuedauerdiagnose", "Neue Dauerdiagnose", (int)Key.U, (int)ModifierKeys.Alt),
            new KeyAction("neueleistung", "Neue Leistung", (int)Key.L, (int)ModifierKeys.Alt));

        public static readonly AppAction GroupNeueDiagnose = new AppAction("neuediagnose", "Diagnose erfassen",
            new KeyAction("diagverdacht", "Verdacht", (int)Key.V, (int)ModifierKeys.Alt),
            new KeyAction("diaggesichert", "Gesichert", (int)Key.G, (int)ModifierKeys.Alt),
            new KeyAction("diagzustand", "Zustand nach", (int)Key.Z, (int)ModifierKeys.Alt),
            new KeyAction("diagausschluss", "Ausschluss", (int)Key.A, (int)ModifierKeys.Alt),
            new KeyAction("diaglinks", "Links", (int)Key.L, (int)ModifierKeys.Alt),
            new KeyAction("diagrechts", "Rechts", (int)Key.R, (int)ModifierKeys.Alt),
            new KeyAction("diagbeidseits", "Beidseitig", (int)Key.B, (int)ModifierKeys.Alt));

        /// <summary>
        /// Key.D1 to D6 are the digit keys of the main row, which GetKeyName shows as e.g. "Alt+1".
        /// </summary>
        public static readonly AppAction GroupNeueLeistung = new AppAction("neueleistung", "Leistung erfassen",
            new KeyAction("neueleistung1", "Ziffer 99600/99601", (int)Key.D1, (int)ModifierKeys.Alt),
            new KeyAction("neueleistung2", "Ziffer 99602", (int)Key.D2, (int)ModifierKeys.Alt),
            new KeyAction("neueleistung3", "Ziffer 99603", (int)Key.D3, (int)ModifierKeys.Alt),
            new KeyAction("neueleistung4", "Ziffer 99604", (int)Key.D4, (int)ModifierKeys.Alt),
            new KeyAction("neueleistung5", "Ziffer 99605", (int)Key.D5, (int)ModifierKeys.Alt),
            new KeyAction("neueleistung6", "Ziffer 99606", (int)Key.D6, (int)ModifierKeys.Alt));

        public static readonly AppAction GroupNeueKasse = new AppAction("neuekasse", "Kostenträger erfassen",
            new KeyAction("versartmitglied", "Versichertenart Mitglied", (int)Key.M, (int)ModifierKeys.Alt),
            new KeyAction("versartfamilie", "Versichertenart Familienversichert", (int)Key.F, (int)ModifierKeys.Alt),
            new KeyAction("versartrentner", "Versichertenart Rentner", (int)Key.R, (int)ModifierKeys.Alt));

        public static readonly AppAction GroupCommon = new AppAction("common", "Alle Dialoge",
            new KeyAction("auswahldialog", "Auswahldialog öffnen", (int)Key.F4));

        /// <summary>
        /// Static fields are set up in the order they are written, so this list must stay below the
        /// group fields; placed above them, it would hold nulls.
        /// </summary>
        public static IReadOnlyList<AppAction> Groups { get; } = new[] { GroupMain, GroupPatient, GroupNeueDiagnose, GroupNeueLeistung, GroupNeueKasse, GroupCommon };

        /// <summary>
        /// The actions keep the order given here, which is also the order of the saved file's
        /// entries.
        /// </summary>
        private AppAction(string id, string bezeichnung, params KeyAction[] actions)
        {
            Id = id;
            Bezeichnung = bezeichnung;
            Actions = actions;
        }

        /// <summary>
        /// Stored as the "gruppe" attribute in the user's file; renaming an Id makes Load skip the
        /// saved keys of that group, so its actions fall back to their standard keys.
        /// </summary>
        public string Id { get; }
        public string Bezeichnung { get; }
        public IReadOnlyList<KeyAction> Actions { get; }
    }
}
