using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Input;
using System.Xml.Linq;

namespace solbetix.KeyBindings
{
    /// <summary>
    /// The key assigned to one action of a group; Key.None when the action has no key.
    /// </summary>
    public class KeyActionBinding
    {
        // Held as numbers, so that storing and looking up bindings needs no WPF assembly.
        internal int KeyCode;
        internal int ModifierCode;

        public string GroupId { get; internal set; }
        public string ActionId { get; internal set; }
        public Key Key => (Key)KeyCode;
        public ModifierKeys ModifierKeys => (ModifierKeys)ModifierCode;
    }

    /// <summary>
    /// The key bindings of one user, kept in an XML file of their own. Actions missing from the file
    /// keep their standard key.
    /// </summary>
    public class KeyBindingManager
    {
        private readonly string filename;
        private readonly List<KeyActionBinding> keyBindings = new List<KeyActionBinding>();

        public KeyBindingManager(string filename)
        {
            this.filename = filename;
            Load();
        }

        /// <summary>Raised after the bindings were saved.</summary>
        public event EventHandler KeyBindingsChanged;

        /// <summary>One entry per action of every group, in the groups' order.</summary>
        public IEnumerable<KeyActionBinding> KeyBindings => keyBindings;

        /// <summary>Discards unsaved changes and reads the file again.</summary>
        public void Load()
        {
            keyBindings.Clear();
            foreach (var group in AppAction.Groups)
                foreach (var action in group.Actions)
                    keyBindings.Add(new KeyActionBinding { GroupId = group.Id, ActionId = action.Id, KeyCode = action.StandardKey, ModifierCode = action.StandardModifierKeys });

            if (!File.Exists(filename))
                return;

            var xml = XDocument.Load(filename);
            foreach (var element in xml.Root.Elements("taste"))
            {
                // Entries of actions that no longer exist are skipped.
                var kb = keyBindings.FirstOrDefault(k => k.GroupId == (string)element.Attribute("gruppe") && k.ActionId == (string)element.Attribute("aktion"));
                if (kb == null)
                    continue;
                kb.KeyCode = (int)element.Attribute("key");
                kb.ModifierCode = (int)element.Attribute("modifiers");
            }
        }

        public void Save()
        {
            var xml = new XDocument(new XElement("tastenbelegung",
                keyBindings.Select(k => new XElement("taste",
                    new XAttribute("gruppe", k.GroupId),
                    new XAttribute("aktion", k.ActionId),
                    new XAttribute("key", k.KeyCode),
                    new XAttribute("modifiers", k.ModifierCode)))));
            xml.Save(filename);
            KeyBindingsChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>The binding of the action, or null when it has no key.</summary>
        public KeyActionBinding GetKeyBinding(string groupId, string actionId)
        {
            var kb = keyBindings.FirstOrDefault(k => k.GroupId == groupId && k.ActionId == actionId);
            return kb == null || kb.KeyCode == 0 ? null : kb;
        }

        /// <summary>
        /// Assigns the key (numbers of Key and ModifierKeys) to the action; another action of the same
        /// group holding the same key loses it. Key 0 (Key.None) removes the action's key.
        /// </summary>
        public void SetKeyBinding(string groupId, string actionId, int key, int modifiers)
        {
            foreach (var kb in keyBindings.Where(k => k.GroupId == groupId))
            {
                if (kb.ActionId == actionId)
                {
                    kb.KeyCode = key;
                    kb.ModifierCode = modifiers;
                }
                else if (key != 0 && kb.KeyCode == key && kb.ModifierCode == modifiers)
                {
                    kb.KeyCode = 0;
                    kb.ModifierCode = 0;
                }
            }
        }

        /// <summary>The action of the group that the key (numbers of Key and ModifierKeys) is bound to, or null.</summary>
        public KeyAction FindAction(AppAction group, int key, int modifiers)
        {
            var kb = keyBindings.FirstOrDefault(k => k.GroupId == group.Id && k.KeyCode != 0 && k.KeyCode == key && k.ModifierCode == modifiers);
            return kb == null ? null : group.Actions.First(a => a.Id == kb.ActionId);
        }

        public bool IsKeyBoundToAction(AppAction group, Key key, ModifierKeys modifiers, out KeyAction action)
        {
            action = FindAction(group, (int)key, (int)modifiers);
            return action != null;
        }

        /// <summary>The key as the German keyboard labels it, e.g. "Strg+Alt+F5".</summary>
        public static string GetKeyName(Key key, ModifierKeys modifiers)
        {
            var name = "";
            if ((modifiers & ModifierKeys.Control) != 0) name += "Strg+";
            if ((modifiers & ModifierKeys.Alt) != 0) name += "Alt+";
            if ((modifiers & ModifierKeys.Shift) != 0) name += "Umschalt+";
            if ((modifiers & ModifierKeys.Windows) != 0) name += "Win+";
            if (key >= Key.D0 && key <= Key.D9)
                return name + (key - Key.D0);
            if (key >= Key.NumPad0 && key <= Key.NumPad9)
                return name + "Num " + (key - Key.NumPad0);
            return name + key;
        }
    }
}
