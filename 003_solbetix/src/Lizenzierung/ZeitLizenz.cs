using System;

namespace solbetix.Lizenzierung;

/// <summary>Inhalt von konfig\lizenz_time.xml: Ende des Nutzungsrechts.</summary>
public class ZeitLizenz
{
    public DateTime GültigBis { get; set; }
}
