namespace solbetix.Kbv
{
    /// <summary>
    /// Unbekannt: the catalogue names no sex for a code. Unbestimmt: a person's sex given as "U" or
    /// not recognised.
    /// </summary>
    public enum Geschlecht
    {
        Unbekannt,
        Männlich,
        Weiblich,
        Divers,
        Unbestimmt
    }
}
