using System.Collections.Generic;

namespace solbetix.Lizenzierung;

/// <summary>Inhalt von konfig\lizenz_features.xml: freigeschaltete Merkmale und Zahl der Ärzte.</summary>
public class FeatureLizenz
{
    public List<Feature> Features { get; set; } = new();

    public int AnzahlÄrzte { get; set; }

    public bool HatFeature(Feature feature)
    {
        return Features.Contains(feature);
    }
}
