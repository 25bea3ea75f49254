using solbetix.Model;
using System;

namespace solbetix.ViewModel
{
    public interface IBehandungsverlaufEintrag
    {
        /// <summary>
        /// Datum, nach dem sortiert wird
        /// </summary>
        IntDate SortDatum { get; }

        /// <summary>
        /// Priorität, falls zwei Elemente das gleiche Sortier-Datum haben
        /// </summary>
        int Priority { get; }

        bool IsSelected { get; set; }

        int CompareTo(IBehandungsverlaufEintrag other);
    }

    public static class BehandungsVerlaufComparer
    {
        public static int Compare(IBehandungsverlaufEintrag objA, IBehandungsverlaufEintrag objB)
        {
            int res = objA.SortDatum.CompareTo(objB.SortDatum);
            // On the same sort date the lower Priority comes first.
            if (res == 0) { return objA.Priority.CompareTo(objB.Priority); }
            return res;
        }
    }
}
