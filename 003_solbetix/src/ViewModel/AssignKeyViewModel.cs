/*
 * Holds the key and modifier keys chosen in the key assignment dialog, with no logic.
 */
using VELMEDOR.Core.ViewModel;
using System.Windows.Input;

namespace solbetix.ViewModel
{
    public class AssignKeyViewModel : DialogViewModel
    {
        public const string ViewName = "AssignKeyWindow";


        public Key PressedKey { get; set; }
        public ModifierKeys ModifierKeys { get; set; }


    }
}
