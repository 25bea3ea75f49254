/*
 * Turns an integer error code into a fixed German-language description for display or logging. A
 * single switch expression holds the whole mapping from code to text, and any code it does not
 * list gets a generic "unknown error code" text. The class keeps no state, so calls are
 * independent and need no particular order.
 */
using System;

namespace solbetix.Cardreader.Konnektor
{
    /// <summary>
    /// Static and without fields, so it is never instantiated and no lookup can affect another.
    /// </summary>
    public static class KonnektorFehlercode
    {
        /// <summary>
        /// Accepts any int, including zero and negative values, and never returns null, because
        /// every input either matches a listed code or falls through to the default text. For
        /// example, 4094 returns "Timeout bei Kartenzugriff", while the neighbouring 4093 is not
        /// listed and returns "Unbekannter Fehlercode". Some codes deliberately share a text: 106
        /// and 107 give the same certificate message, 5 and 1014 give the same session-expired
        /// message, and 11999 and 12999 give the same unspecified-error message. Callers therefore
        /// cannot recover the code from the returned string.
        /// </summary>
        public static string GetText(int errorCode)
        {
            // Each arm matches by exact equality, so the arms need not be sorted; the list already
            // mixes ranges, with 4094 placed before 4002 and the 3000s after 4174. Each constant
            // may appear only once, because the C# compiler rejects an arm whose pattern an
            // earlier arm already handles. The discard arm must stay last for the same reason: any
            // arm placed after it could never match and would not compile. New codes belong before
            // the discard and must not repeat an existing number.
            return errorCode switch
            {
                1 => "Verbindung abgelaufen",
                2 => "Verbindung zurückgewiesen",
                3 => "Nachrichtenschema fehlerhaft",
                4 => "Version Nachrichtenschema fehlerhaft",
                6 => "Protokollfehler",
                101 => "Kartenfehler",
                102 => "Gerätefehler",
                103 => "Softwarefehler",
                104 => "Fachmodul reagiert nicht",
                105 => "eGK nicht lesbar",
                106 => "Zertifikat auf eGK ungültig",
                107 => "Zertifikat auf eGK ungültig",
                108 => "Protokollierung auf eGK nicht möglich",
                109 => "Fehler beim Lesen von Daten der SM-B/HBA",
                110 => "Fehler beim Verarbeiten von Befehlen auf der eGK",
                111 => "Fehler beim Lesen von Daten der eGK",
                112 => "Fehler beim Schreiben von Daten der eGK",
                113 => "Leseversuch von veralteter eGK",
                114 => "Gesundheitsanwendung auf eGK gesperrt",
                4000 => "Syntaxfehler / Parameterfehler",
                4001 => "Interner Fehler",
                4094 => "Timeout bei Kartenzugriff",
                4002 => "Der Konnektor befindet sich in einem kritischen Betriebszustand",
                4003 => "Keine User-Id angegeben, die zur Identifikation der Kartensitzung_HBA benötigt wird.",
                4004 => "Ungültige Mandanten-ID",
                4005 => "Ungültige Clientsystem-ID",
                4006 => "Ungültige Arbeitsplatz-ID",
                4007 => "Ungültige Kartenterminal-ID",
                4008 => "Karte nicht als gesteckt identifiziert",
                4009 => "SM-B ist dem Konnektor nicht als SM-B_Verwaltet bekannt",
                4010 => "Clientsystem ist dem Mandanten nicht zugeordnet",
                4011 => "Arbeitsplatz ist dem Mandanten nicht zugeordnet",
                4012 => "Kartenterminal ist dem Mandanten nicht zugeordnet",
                4021 => "Es sind nicht alle Pflichtparameter Mandantld, Client-Systemld, workplaceld gefüllt.",
                4032 => "Verbindung zu HSM konnte nicht aufgebaut werden",
                4040 => "Fehler beim Versuch eines Verbindungsaufbau zu KT",
                4045 => "Fehler beim Zugriff auf die Karte",
                4047 => "Karten-Handle ungültig",
                4048 => "Fehler bei der C2C-Authentisierung",
                4050 => "Öffnen eines weiteren Kanals zur Karte nicht möglich",
                4051 => "Falscher Kartentyp",
                4052 => "Kartenzugriff verweigert",
                4174 => "TI VPN-Tunnel: Verbindung konnte nicht aufgebaut werden",
                3001 => "VSD ungültig/nicht konsistent",
                3011 => "Verarbeiten der Versichertendate n gescheitert",
                3020 => "Lesen KVK gescheitert",
                3021 => "KVK Prüfsumme falsch, Daten korrupt",
                3039 => "Prüfungsnachweis nicht entschlüsselbar",
                3040 => "Es ist kein Prüfungsnachweis auf der eGK vorhanden",
                3041 => "SM-B nicht freigeschaltet",
                3042 => "HBA nicht freigeschaltet",
                500 => "Internal Server Error",
                1011 => "Die aufgerufene Komponente ist temporär nicht verfügbar.",
                1006 => "Nachricht zurückgewiesen. Die Nachricht wurde an einen für diese Anfrage nicht zuständigen Fachdienst weitergeleitet.",
                1014 => "Die zu dieser ConversationID zugehörige Fachdienst- Session ist abgelaufen.",
                5 => "Die zu dieser ConversationID zugehörige Fachdienst- Session ist abgelaufen.",
                11101 => "Für die eGK mit der angegebenen ICCSN ist der aufgerufene Dienst nicht zuständig.",
                11999 => "Ein nicht spezifizierter Fehler ist aufgetreten, zu dem weitere Details im Dienst protokolliert worden sind.",
                11148 => "Die Payload ist nicht konform zum XML-Schema.",
                12101 => "Für die angegebene Kombination aus ICCSN und Update-Identifier liegt kein Update vor.",
                12102 => "Für das angefragte Update ist die Durchführung eines anderen Updates eine Vorbedingung.",
                12103 => "Die Authentifizierung zwischen Fachdienst und eGK mittels des fachdienstspezifischen, kartenindividuelle n symmetrischen Schlüssels ist fehlgeschlagen.",
                12105 => "Die eGK ist defekt.",
                12999 => "Ein nicht spezifizierter Fehler ist aufgetreten, zu dem weitere Details im Dienst protokolliert worden sind.",
                _ => "Unbekannter Fehlercode",
            };
        }
    }

    
}
