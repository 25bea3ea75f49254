using solbetix.Model;
using VELMEDOR.Core;

namespace solbetix.Service
{
    /// <summary>
    /// The practice's text snippets by abbreviation, as the note windows expand them on Tab.
    /// LoadFromDatabase reads them again after they were changed.
    /// </summary>
    public class TextbausteinService
    {
        private Dictionary<string, string> textbausteine = new Dictionary<string, string>();

        public void LoadFromDatabase()
        {
            var neu = new Dictionary<string, string>();
            foreach (var textbaustein in ServiceLocator.Get<Database>().GetAll<Textbaustein>())
            {
                neu[textbaustein.Kürzel] = textbaustein.Text;
            }
            // Replaced as a whole, so a window reading at the same time sees the old or the new set.
            textbausteine = neu;
        }

        /// <summary>
        /// The abbreviation must match exactly, case included.
        /// </summary>
        public bool TryGetTextbaustein(string kürzel, out string text)
        {
            return textbausteine.TryGetValue(kürzel, out text);
        }
    }
}
