using System;

namespace solbetix.Kbv
{
    public static class GueltigkeitExtension
    {
        /// <summary>
        /// Gibt zurück, ob ein Objekt am gegebenen Stichtag Gültigkeit hat.
        /// Gilt der Stichtag für das gesamte Quartal, so sollte das letzte Datum des Quartals verwendet werden.
        /// Wird nur ganzjährige Gültigkeit unterstützt, sollte ein Datum aus dem Folgejahr verwendet werden.
        /// </summary>
        public static bool IstGültig(this IGültigkeit g, DateTime datum)
        {
			// Both bounds are inclusive, and a null bound is open, so an object with no bounds is
			// always valid. The comparison includes the time of day.
			if (g.GültigVon != null && datum < g.GültigVon)
			{
				return false;
			}

			if (g.GültigBis != null && datum > g.GültigBis)
			{
				return false;
			}

			return true;
		}
    }
}
