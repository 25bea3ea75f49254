namespace solbetix.Cardreader.Konnektor;

/// <summary>
/// How the client authenticates at the Konnektor; stored in the settings file as its number.
/// </summary>
public enum KonnektorAuthMode
{
    None = 0,
    Basic = 1,
    Certificate = 2
}
