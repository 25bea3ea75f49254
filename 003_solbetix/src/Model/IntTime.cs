namespace solbetix.Model;

/// <summary>
/// A time of day stored as the number HHmmss; 0 (the default) is Null, no time known.
/// </summary>
public readonly struct IntTime : IEquatable<IntTime>
{
    public static readonly IntTime Null = new(0);

    internal IntTime(int value)
    {
        Value = value;
    }

    public int Value { get; }

    public static IntTime Now
    {
        get
        {
            var now = DateTime.Now;
            return new IntTime(now.Hour * 10000 + now.Minute * 100 + now.Second);
        }
    }

    public override string ToString() => Value == 0 ? string.Empty : $"{Value / 10000:00}:{Value / 100 % 100:00}";

    public bool Equals(IntTime other) => Value == other.Value;
    public override bool Equals(object obj) => obj is IntTime other && Equals(other);
    public override int GetHashCode() => Value;
}
