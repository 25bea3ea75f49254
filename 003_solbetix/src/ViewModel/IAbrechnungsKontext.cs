using System.Collections.Generic;
using solbetix.Model;

namespace solbetix.ViewModel
{
    /// <summary>
    /// Who is working for whom: the logged-in user with his rights, the doctor whose services are
    /// recorded and billed, and that doctor's practice. The main view model answers it.
    /// </summary>
    public interface IAbrechnungsKontext
    {
        BenutzerMitRechten AktuellerBenutzerMitRechten { get; }

        Arzt AktuellerArzt { get; }

        Praxis AktuellePraxis { get; }

        IEnumerable<Arzt> AlleÄrzte { get; }
    }
}
