using System;

namespace solbetix.Kbv
{
    /// <summary>
    /// An entry valid from GültigVon to GültigBis, both inclusive; null is an open end.
    /// </summary>
    public interface IGültigkeit
    {
        DateTime? GültigVon { get; }
        DateTime? GültigBis { get; }
    }
}
