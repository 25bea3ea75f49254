namespace solbetix.Service
{
    /// <summary>
    /// Kassen die an der integrativen Versorgung teilnehmen
    /// </summary>
    public class KassenlisteIntegrativeMedizin : KassenlisteDzvhae
    {
        public KassenlisteIntegrativeMedizin(string csvFile) : base(csvFile)
        {
            
        }
    }
}
