namespace solbetix.Converter;

/// <summary>
/// Writes a number of minutes as hours and minutes, e.g. 141 as "2:21".
/// </summary>
public static class IntToTimeStringConverter
{
    public static string ConvertToString(int minuten)
    {
        return $"{minuten / 60}:{minuten % 60:00}";
    }
}
