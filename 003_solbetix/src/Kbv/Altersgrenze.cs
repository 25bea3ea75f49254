using System;

namespace solbetix.Kbv
{
    /// <summary>
    /// An age limit of an ICD code, in days (only for limits below one year) or in years.
    /// </summary>
    public class Altersgrenze : ICloneable
    {
        public enum ZeitEinheit
        {
            Tag,
            Jahr,
            Unbekannt
        }

        public int Wert { get; set; }
        public ZeitEinheit Einheit { get; set; }

        /// <summary>
        /// Age at refDatum in the limit's unit: days lived, or completed years.
        /// </summary>
        private int Alter(DateTime geburtsDatum, DateTime refDatum)
        {
            if (Einheit == ZeitEinheit.Tag)
            {
                return (refDatum.Date - geburtsDatum.Date).Days;
            }

            var jahre = refDatum.Year - geburtsDatum.Year;
            if (refDatum.Date < geburtsDatum.Date.AddYears(jahre))
            {
                jahre--;
            }

            return jahre;
        }

        /// <summary>
        /// A limit with an unknown unit is never violated.
        /// </summary>
        public bool IstUnter(DateTime geburtsDatum, DateTime refDatum)
        {
            return Einheit != ZeitEinheit.Unbekannt && Alter(geburtsDatum, refDatum) < Wert;
        }

        public bool IstÜber(DateTime geburtsDatum, DateTime refDatum)
        {
            return Einheit != ZeitEinheit.Unbekannt && Alter(geburtsDatum, refDatum) > Wert;
        }

        public object Clone()
        {
            return MemberwiseClone();
        }

        /// <summary>
        /// Reads after "Altersgrenze von ", e.g. "18 Jahren" or "28 Tagen".
        /// </summary>
        public override string ToString()
        {
            if (Einheit == ZeitEinheit.Tag)
            {
                return Wert + (Wert == 1 ? " Tag" : " Tagen");
            }

            return Wert + (Wert == 1 ? " Jahr" : " Jahren");
        }
    }
}
