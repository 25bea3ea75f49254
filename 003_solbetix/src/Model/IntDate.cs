/*
 * Packs a date into one int as year * 10000 + month * 100 + day, so plain integer comparison
 * orders dates by time. The value can also go into an integer column as it is. The parts, the
 * quarter bounds and the text form are all computed from that number on demand. Arithmetic goes
 * through DateTime and back. The constructors don't check the parts, so an impossible date can
 * exist until IsValid or AsDate meets it.
 */
using System.Globalization;

namespace solbetix.Model;

/// <summary>
/// A calendar date stored as the number yyyyMMdd; 0 (the default) is Null, no date.
/// </summary>
public readonly struct IntDate : IComparable<IntDate>, IComparable, IEquatable<IntDate>
{
    public static readonly IntDate Null = new(0);
    public static readonly IntDate Max = new(9999, 12, 31);

    internal IntDate(int value)
    {
        Value = value;
    }

    /// <summary>
    /// Example: 2024, 8, 15 gives 20240815. There is no range check, so month 13 simply yields a
    /// larger number.
    /// </summary>
    public IntDate(int year, int month, int day) : this(year * 10000 + month * 100 + day)
    {
    }

    public IntDate(DateTime date) : this(date.Year, date.Month, date.Day)
    {
    }

    public int Value { get; }

    public static IntDate Today => new(DateTime.Today);

    public int Year => Value / 10000;
    public int Month => Value / 100 % 100;
    public int Day => Value % 100;
    /// <summary>
    /// Months 1-3 give (1 + 2) / 3 = 1 up to 5 / 3 = 1, months 4-6 give 2, and months 10-12 give 4.
    /// </summary>
    public int Quartal => (Month + 2) / 3;
    public bool IsNull => Value == 0;

    /// <summary>
    /// Null gives DateTime.MinValue.
    /// </summary>
    public DateTime AsDate => IsNull ? DateTime.MinValue : new DateTime(Year, Month, Day);

    public bool IsValid(bool allowNull = false)
    {
        if (IsNull) return allowNull;
        // The DaysInMonth check catches values the constructors accept unchecked, such as
        // 20230229.
        return Year >= 1 && Month >= 1 && Month <= 12 && Day >= 1 && Day <= DateTime.DaysInMonth(Year, Month);
    }

    /// <summary>
    /// For Q3 of 2024 the start is 01.07.2024 and the end is 30.09.2024. On Null, Quartal is 0:
    /// QuartalStart then gives a meaningless value, and DaysInMonth in QuartalEnde throws.
    /// </summary>
    public IntDate QuartalStart => new(Year, Quartal * 3 - 2, 1);
    public IntDate QuartalEnde => new(Year, Quartal * 3, DateTime.DaysInMonth(Year, Quartal * 3));
    public IntDate KalenderJahrStart => new(Year, 1, 1);
    public IntDate KalenderJahrEnde => new(Year, 12, 31);

    /// <summary>
    /// For example "Q3/2024".
    /// </summary>
    public string QuartalJahrText => $"Q{Quartal}/{Year}";

    public bool SelbesQuartalWie(IntDate other) => Year == other.Year && Quartal == other.Quartal;

    // Null stays Null: there is no date to move.
    public IntDate PlusDays(int days) => IsNull ? Null : new IntDate(AsDate.AddDays(days));
    public IntDate PlusMonths(int months) => IsNull ? Null : new IntDate(AsDate.AddMonths(months));
    public IntDate PlusYears(int years) => IsNull ? Null : new IntDate(AsDate.AddYears(years));

    /// <summary>
    /// Reads "dd.MM.yyyy" (as ToString writes it); an empty text gives Null.
    /// </summary>
    public static bool TryParse(string s, out IntDate date)
    {
        date = Null;
        if (string.IsNullOrWhiteSpace(s)) return true;
        // Single- and two-digit day and month are both accepted, as in "5.8.2024", but the year
        // needs four digits.
        if (!DateTime.TryParseExact(s.Trim(), new[] { "d.M.yyyy", "dd.MM.yyyy" }, CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var dt)) return false;
        date = new IntDate(dt);
        return true;
    }

    public static IntDate Parse(string s)
    {
        return TryParse(s, out var date) ? date : throw new FormatException($"Ungültiges Datum '{s}'");
    }

    public override string ToString() => IsNull ? string.Empty : $"{Day:00}.{Month:00}.{Year:0000}";

    public int CompareTo(IntDate other) => Value.CompareTo(other.Value);
    /// <summary>For the lists' sorting, which compares through the non-generic interface.</summary>
    public int CompareTo(object obj) => obj is IntDate other ? CompareTo(other) : 1;
    public bool Equals(IntDate other) => Value == other.Value;
    public override bool Equals(object obj) => obj is IntDate other && Equals(other);
    public override int GetHashCode() => Value;

    public static bool operator ==(IntDate a, IntDate b) => a.Value == b.Value;
    public static bool operator !=(IntDate a, IntDate b) => a.Value != b.Value;
    /// <summary>
    /// Null (0) sorts before every real date.
    /// </summary>
    public static bool operator <(IntDate a, IntDate b) => a.Value < b.Value;
    public static bool operator <=(IntDate a, IntDate b) => a.Value <= b.Value;
    public static bool operator >(IntDate a, IntDate b) => a.Value > b.Value;
    public static bool operator >=(IntDate a, IntDate b) => a.Value >= b.Value;
}
