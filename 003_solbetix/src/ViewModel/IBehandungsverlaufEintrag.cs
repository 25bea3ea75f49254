using solbetix.Model;
using System;

namespace solbetix.ViewModel
{
    public interface IBehandungsverlaufEintrag
    {
        /// <summary>
        /// Datum, nach dem sortiert wird
        /// </summary>
        int SortDatum { get; }

        int SortZeit { get; }

        /// <summary>
        /// Priorität, falls zwei Elemente das gleiche Sortier-Datum haben
        /// </summary>
        double Priority { get; }

        int Datum { get; }
        int Zeit { get; }
    }

    public static class BehandungsVerlaufComparer
    {
        public static int Compare(IBehandungsverlaufEintrag objA, IBehandungsverlaufEintrag objB)
        {
            int res = objA.SortDatum.CompareTo(objB.SortDatum);
            // On the same sort date the lower Priority comes first; SortZeit is not taken into
            // account.
            if (res == 0) { return objA.Priority.CompareTo(objB.Priority); }
            return res;
        }
    }
}
