/*
 * Turns an exception from a Konnektor call into an error kind and a matching hint for the error
 * dialog. GuessErrorTypeFromException checks its rules in a fixed order, and the first match wins.
 * Authentication words in the message are checked first, then certificate signs, then SOAP faults,
 * then any other ServiceModel or Net exception. The constructor picks the hint text from the kind
 * once.
 */
using System;
using VELMEDOR.Core.ViewModel;

namespace solbetix.ViewModel;

/// <summary>
/// Shows a failed call to the Konnektor (KonnektorErrorWindow): its message and, by the kind of
/// error, what the user can check.
/// </summary>
public class KonnektorErrorViewModel : DialogViewModel
{
    public const string ViewName = "KonnektorErrorWindow";

    public enum ErrorType
    {
        Unknown,
        Connection,
        Certificate,
        Authentication,
        Konnektor
    }

    private string titel;

    /// <summary>
    /// An Unknown kind, or any kind not listed, gets the general hint to check the Konnektor
    /// settings.
    /// </summary>
    public KonnektorErrorViewModel(ErrorType errorType, string message)
    {
        Fehlerart = errorType;
        Meldung = message;
        Hinweis = errorType switch
        {
            ErrorType.Connection => "Der Konnektor ist nicht erreichbar. Bitte prüfen Sie die Adresse des Konnektors und die Netzwerkverbindung.",
            ErrorType.Certificate => "Die gesicherte Verbindung zum Konnektor kam nicht zustande. Bitte prüfen Sie das Zertifikat und sein Passwort.",
            ErrorType.Authentication => "Der Konnektor hat die Anmeldung abgelehnt. Bitte prüfen Sie Benutzername und Passwort.",
            ErrorType.Konnektor => "Der Konnektor hat die Anfrage abgelehnt. Bitte prüfen Sie Mandant, Clientsystem, Arbeitsplatz und Kartenterminal.",
            _ => "Bitte prüfen Sie die Einstellungen für den Konnektor."
        };
    }

    /// <summary>
    /// Tells the kind of error from the exception's class name and message.
    /// </summary>
    public static ErrorType GuessErrorTypeFromException(string exceptionClassName, string message)
    {
        // Null inputs become empty, so the string tests below cannot throw; two empty inputs give
        // Unknown.
        exceptionClassName ??= string.Empty;
        message ??= string.Empty;
        // "401" is matched anywhere in the message. A FaultException whose message reads "HTTP
        // 401" is therefore classed as Authentication, not Konnektor.
        if (message.Contains("401") || message.Contains("unauthorized", StringComparison.OrdinalIgnoreCase))
            return ErrorType.Authentication;
        // "SSL" is matched with case, "certificate" without case.
        if (exceptionClassName.EndsWith("AuthenticationException") || exceptionClassName.Contains("Cryptographic")
            || message.Contains("SSL") || message.Contains("certificate", StringComparison.OrdinalIgnoreCase))
            return ErrorType.Certificate;
        // This check must stay before the next one, because a FaultException's name also starts
        // with System.ServiceModel. and would otherwise count as Connection.
        if (exceptionClassName.StartsWith("System.ServiceModel.FaultException"))
            return ErrorType.Konnektor;
        if (exceptionClassName.StartsWith("System.ServiceModel.") || exceptionClassName.StartsWith("System.Net."))
            return ErrorType.Connection;
        return ErrorType.Unknown;
    }

    public ErrorType Fehlerart { get; }
    public string Meldung { get; }
    public string Hinweis { get; }

    /// <summary>
    /// Settable after construction, as the card reader sets it in its object initializer; it raises
    /// PropertyChanged only on a real change.
    /// </summary>
    public string Titel
    {
        get => titel;
        set
        {
            if (titel == value) return;
            titel = value;
            OnPropertyChanged();
        }
    }
}
