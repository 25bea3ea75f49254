/*
 * Holds reader driver settings whose public properties XmlSerializer can save and load.
 */
using System.Xml.Serialization;

namespace solbetix.Cardreader.CtApi
{
    public class CTAPIDriver
    {
        #region -- P R O P E R T I E S ----------------
        public string DriverID { get; set; }
        public string DriverName { get; set; }
        public string DLL { get; set; }

        /// <summary>
        /// XmlSerializer skips Modus, so after loading it stays 0 until code sets it.
        /// </summary>
        [XmlIgnore]
        public int Modus { get; set; }
        #endregion -- P R O P E R T I E S -------------
    }
}
