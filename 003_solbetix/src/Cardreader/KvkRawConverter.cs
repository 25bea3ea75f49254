namespace solbetix.Cardreader;

using solbetix.Model;

/// <summary>
/// Maps the raw card fields, keyed by two-character tags, onto an existing Kostenträger; it only
/// assigns properties and never clears ones it does not set.
/// </summary>
public static class KvkRawConverter
{
    /// <summary>
    /// A card just read, as a new Kostenträger for EingeleseneKarteVerarbeitenViewModel.
    /// </summary>
    public static Kostenträger Convert(Dictionary<string, string> kvkFelder, KartenTyp kartenTyp)
    {
        var result = new Kostenträger { KartenTyp = (int)kartenTyp, ErstelltAm = IntDate.Today, LetztesEinleseDatum = IntDate.Today };
        Convert(kvkFelder, result);
        return result;
    }

    public static void Convert(Dictionary<string, string> kvkFelder, Kostenträger result)
    {
        // A missing tag yields an empty string, so later steps see "" rather than null.
        string GetKvkFeld(string key) => (!kvkFelder.TryGetValue(key, out var v)) ? string.Empty : v;

        result.KassenName = GetKvkFeld("80");

        string iknr = GetKvkFeld("81");
        // A seven-digit number gets the prefix "10", e.g. "1234567" becomes "101234567"; other
        // lengths pass through unchanged.
        if (iknr.Length == 7)
            iknr = "10" + iknr;

        result.KassenNummer = iknr;
        result.VersNummer = GetKvkFeld("82");

        string calt = GetKvkFeld("83");
        // Throws when field 83 is missing or empty.
        result.VersArt = calt.Substring(0, 1);

        // Besondere Personengruppe und DMP-Kennzeichnung
        string cbpd = GetKvkFeld("90") + " ";
        // The appended space keeps cbpd[0] valid when field 90 is empty, and the space then falls
        // through to default.
        // Both codes are kept with two digits, as the lists and the validator read them. An eGK gives
        // the special group with two digits ("04"), a KVK with one ("4").
        if (cbpd.Length == 3 && cbpd[0] == '0') cbpd = cbpd.Substring(1);
        switch (cbpd[0])
        {
            case 'M':
            case 'X':
                result.DmpKennzeichen = "01";
                break;
            case 'A':
            case 'C':
                result.DmpKennzeichen = "02";
                break;
            case 'K':
            case 'L':
                result.DmpKennzeichen = "03";
                break;
            case 'E':
            case 'N':
                result.DmpKennzeichen = "04";
                break;
            case 'D':
            case 'F':
                result.DmpKennzeichen = "05"; break;
            case 'P':
            case 'S':
                result.DmpKennzeichen = "06";
                break;

            case '4':
            case '6':
            case '7':
            case '8':
                result.BesPersGruppe = "0" + cbpd[0];
                break;
            case '9':
                // AsylbLG comes only from an eGK as "09"; a single 9 is the Rechtskreis.
                if (GetKvkFeld("90") == "09") result.BesPersGruppe = "09";
                break;

            default:
                // ignorieren
                break;
        }

        // WOP
        var cVkg = GetKvkFeld("8F");
        // Only a five-character value starting with "000" sets Wop, e.g. "00017" gives "17";
        // anything else leaves Wop untouched.
        if (!string.IsNullOrEmpty(cVkg)
            && cVkg.Length == 5
            && cVkg.Substring(0, 3) == "000")
        {
            result.Wop = cVkg.Substring(3, 2);
        }

        // Name (Nachname ohne Namenszusatz), z.B. "von Neuenstein"
        result.Titel = GetKvkFeld("84");
        result.Vorname = GetKvkFeld("85");
        result.Nachname = GetKvkFeld("87");
        result.Namenszusatz = GetKvkFeld("86");

        // Geburtsdatum
        string cerdat = GetKvkFeld("88");
        // An undotted date such as "01021980" becomes "01.02.1980"; shorter undotted input throws.
        if (!cerdat.Contains('.'))
            cerdat = cerdat.Substring(0, 2) + "." + cerdat.Substring(2, 2) + "." + cerdat.Substring(4, 4);
        result.Geburtsdatum = IntDate.Parse(cerdat);

        // Geschlecht (nur eGK)
        result.Geschlecht = GetKvkFeld("FK3110") switch { "1" => "M", "2" => "W", _ => result.Geschlecht };

        // Strasse und Hausnummer
        var cstr = GetKvkFeld("89");
        var cnr = "";
        var idx = cstr.LastIndexOf(' ');
        // idx > 0 keeps a value starting with a space whole; the trailing word only counts as a
        // house number when it starts with a digit.
        if (idx > 0)
        {
            var s = cstr.Substring(idx).Trim();
            if (Char.IsDigit(s.FirstOrDefault()))
            {
                cstr = cstr.Substring(0, idx);
                cnr = s;
            }
        }

        result.Strasse = cstr;
        result.Hausnummer = cnr;

        // Land, PLZ und Ort
        string cStaat = GetKvkFeld("8A");
        if (string.IsNullOrEmpty(cStaat)) cStaat = "D";
        result.Land = cStaat;
        result.Plz = GetKvkFeld("8B");
        result.Ort = GetKvkFeld("8C");

        // Versicherungsschutz
        var cvalid = GetKvkFeld("8D");
        if (!string.IsNullOrEmpty(cvalid))
        {
            // Field 8D is read as MMYY; coverage ends on the month's last day, e.g. "0224" gives
            // 2024-02-29.
            int m = int.Parse(cvalid.Substring(0, 2));
            int y = 2000 + int.Parse(cvalid.Substring(2, 2));
            int d = DateTime.DaysInMonth(y, m);
            result.VersSchutzEnde = new IntDate(y, m, d);
        }
    }
}
