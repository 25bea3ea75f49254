/*
 * Defines a fixed set of special person groups, each a display name plus a two-character code.
 * ToString returns the name, so string conversion shows the name. BesonderePersonengruppen lists
 * all six instances.
 */
namespace solbetix.Model;

public class BesonderePersonengruppe
{
    public static BesonderePersonengruppe Keine = new() { Name = "Keine", Kürzel = "00" };

    public static BesonderePersonengruppe BSHG = new() { Name = "BSHG", Kürzel = "04" };
    public static BesonderePersonengruppe BVG = new() { Name = "BVG", Kürzel = "06" };
    public static BesonderePersonengruppe SVAAufwand = new() { Name = "SVA (Aufwand)", Kürzel = "07" };
    public static BesonderePersonengruppe SVAPauschal = new() { Name = "SVA (Pauschal)", Kürzel = "08" };
    public static BesonderePersonengruppe AsylbLG = new() { Name = "AsylbLG", Kürzel = "09" };

    /// <summary>
    /// Keeps the declaration order, starting with Keine, code "00".
    /// </summary>
    public static IEnumerable<BesonderePersonengruppe> BesonderePersonengruppen = new[]
        { Keine, BSHG, BVG, SVAAufwand, SVAPauschal, AsylbLG };

    public string Kürzel { get; set; }
    public string Name { get; set; }

    public override string ToString()
    {
        return Name;
    }
}
