/*
 * Turns every action of every AppAction group into an Eintrag row that shows the key currently
 * bound in the KeyBindingManager. Assigning a key asks for one through AssignKeyViewModel. Both
 * assigning and removing write straight into the manager, rebuild the rows and reselect the same
 * action. OK persists the manager's state with Save; Cancel reverts it with Load.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using solbetix.KeyBindings;
using VELMEDOR.Core;
using VELMEDOR.Core.View;
using VELMEDOR.Core.ViewModel;

namespace solbetix.ViewModel
{
    /// <summary>
    /// Lists the actions of every group with their keys and lets the user assign or remove a key.
    /// OK saves the user's bindings, Cancel discards the changes.
    /// </summary>
    public class KeyBindingViewModel : DialogViewModel
    {
        public const string ViewName = "KeyBindingWindow";

        /// <summary>
        /// This is the ServiceLocator instance itself, not a copy. Edits go into it directly, which
        /// is why Cancel has to load it again.
        /// </summary>
        private readonly KeyBindingManager manager = ServiceLocator.Get<KeyBindingManager>();
        private Eintrag selEintrag;

        /// <summary>
        /// One row of the list. Its properties are init-only, so a change produces new rows instead
        /// of editing this one. Taste is empty when the action has no key.
        /// </summary>
        public class Eintrag
        {
            public string GroupId { get; init; }
            public string ActionId { get; init; }
            public string Gruppe { get; init; }
            public string Aktion { get; init; }
            public string Taste { get; init; }
        }

        public KeyBindingViewModel()
        {
            Title = "Tastenbelegung";
            // Both commands are enabled only while a row is selected; the SelEintrag setter
            // re-evaluates them.
            TasteZuweisenCommand = new RelayCommand(TasteZuweisenExecute, _ => SelEintrag != null);
            TasteEntfernenCommand = new RelayCommand(TasteEntfernenExecute, _ => SelEintrag != null);
            EintragListeLaden();
        }

        public RelayCommand TasteZuweisenCommand { get; }
        public RelayCommand TasteEntfernenCommand { get; }

        public List<Eintrag> Einträge { get; private set; }

        public Eintrag SelEintrag
        {
            get => selEintrag;
            set
            {
                if (selEintrag == value) return;
                selEintrag = value;
                OnPropertyChanged();
                TasteZuweisenCommand.RaiseCanExecuteChanged();
                TasteEntfernenCommand.RaiseCanExecuteChanged();
            }
        }

        private void EintragListeLaden()
        {
            Einträge = AppAction.Groups.SelectMany(g => g.Actions.Select(a =>
            {
                // A null binding yields an empty Taste.
                var kb = manager.GetKeyBinding(g.Id, a.Id);
                return new Eintrag
                {
                    GroupId = g.Id, ActionId = a.Id, Gruppe = g.Bezeichnung, Aktion = a.Bezeichnung,
                    Taste = kb == null ? string.Empty : KeyBindingManager.GetKeyName(kb.Key, kb.ModifierKeys)
                };
            })).ToList();
            OnPropertyChanged(nameof(Einträge));
        }

        private void TasteZuweisenExecute(object obj)
        {
            using var vm = new AssignKeyViewModel();
            vm.View = ViewService.CreateView(View, AssignKeyViewModel.ViewName);
            // Cancelling the key dialog changes nothing.
            if (vm.View.ShowDialog() != true)
                return;
            ÄndereTaste(vm.PressedKey, vm.ModifierKeys);
        }

        private void TasteEntfernenExecute(object obj)
        {
            // Removal is passed to the manager as Key.None with no modifiers.
            ÄndereTaste(Key.None, ModifierKeys.None);
        }

        private void ÄndereTaste(Key key, ModifierKeys modifiers)
        {
            // Captured before the rebuild, because the rebuild replaces every row and the old
            // object is no longer in the list.
            var auswahl = SelEintrag;
            // Another action of the group may lose the key, so the whole list is rebuilt.
            manager.SetKeyBinding(auswahl.GroupId, auswahl.ActionId, (int)key, (int)modifiers);
            EintragListeLaden();
            // The row is found again by group and action id, since only the ids survive the
            // rebuild.
            SelEintrag = Einträge.First(e => e.GroupId == auswahl.GroupId && e.ActionId == auswahl.ActionId);
        }

        protected override void OkCommandExecute(object o)
        {
            // Writes the bindings as they now stand in the manager.
            manager.Save();
            base.OkCommandExecute(o);
        }

        protected override void CancelCommandExecute(object obj)
        {
            // Reading the stored bindings again drops every change made in this dialog.
            manager.Load();
            base.CancelCommandExecute(obj);
        }
    }
}
