namespace solbetix.KeyBindings
{
    /// <summary>
    /// An action that a key can be assigned to, with the key it has until the user assigns another.
    /// Keys are held as the numbers of System.Windows.Input.Key and ModifierKeys.
    /// </summary>
    public class KeyAction
    {
        public KeyAction(string id, string bezeichnung, int standardKey = 0, int standardModifierKeys = 0)
        {
            Id = id;
            Bezeichnung = bezeichnung;
            StandardKey = standardKey;
            StandardModifierKeys = standardModifierKeys;
        }

        public string Id { get; }
        public string Bezeichnung { get; }
        public int StandardKey { get; }
        public int StandardModifierKeys { get; }
    }
}
