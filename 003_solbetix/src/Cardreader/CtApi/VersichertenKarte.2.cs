using System.Collections.Generic;
using System.ComponentModel;
using System.IO;

namespace solbetix.Cardreader.CtApi
{
    public class VersichertenKarte : INotifyPropertyChanged
    {
        private VersichertenKartenTyp kartenTyp;

        public VersichertenKarte()
        {
            Fields = new Dictionary<string, string>();
        }

        public VersichertenKartenTyp KartenTyp
        {
            get { return kartenTyp; }
            set
            {
                // Raises PropertyChanged only on a real change, so assigning the same card type
                // again does not refresh bound views.
                if (kartenTyp != value)
                {
                    kartenTyp = value;
                    OnPropertyChanged(nameof(KartenTyp));
                }
            }
        }

        /// <summary>
        /// Starts as an empty dictionary; replacing or editing it raises no PropertyChanged.
        /// </summary>
        public Dictionary<string, string> Fields { get; internal set; }

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        public event PropertyChangedEventHandler PropertyChanged;



        public Stream EGK_VD { get; set; }
        public Stream EGK_PD { get; set; }
        public Stream EGK_GVD { get; set; }
    }
}
