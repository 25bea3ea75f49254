/*
 * Maps a one-letter sex code to Geschlecht in either case: "F" and "W" both give Weiblich, and "D"
 * and "X" both give Divers.
 */
namespace solbetix.Kbv
{
    public static class GeschlechtConverter
    {
        public static Geschlecht FromString(string s)
        {
            switch (s)
            {
                case "M":
                case "m":
                    return Geschlecht.Männlich;

                case "F":
                case "W":
                case "f":
                case "w":
                    return Geschlecht.Weiblich;

                case "D":
                case "d":
                    return Geschlecht.Divers;

                case "U":
                case "u":
                    return Geschlecht.Unbestimmt;
                case "X":
                case "x":
                    return Geschlecht.Divers;

                // Anything else, including null or a whole word, gives Unbestimmt instead of
                // throwing.
                default:
                    return Geschlecht.Unbestimmt;
            }
        }
    }
}
