namespace solbetix.Lizenzierung;

/// <summary>Freischaltbare Merkmale einer FeatureLizenz.</summary>
public enum Feature
{
    DemoVersion,
}
