/*
 * Tests that LizenzCheckViewModel refuses broken licence files as broken and not as expired. Check
 * writes the feature and time files into a temp folder only when their text is not null, so null
 * leaves that file missing.
 */
using solbetix.ViewModel;
using Xunit;

namespace solbetix.Tests.Start;

public sealed class LizenzTests : IDisposable
{
    private readonly string dir = Directory.CreateTempSubdirectory("lizenz-").FullName;

    public void Dispose() => Directory.Delete(dir, true);

    /// <summary>
    /// The paths are passed even when the files are missing.
    /// </summary>
    private LizenzCheckViewModel Check(string features, string zeit)
    {
        string featureFile = Path.Combine(dir, "lizenz_features.xml"), timeFile = Path.Combine(dir, "lizenz_time.xml");
        if (features != null) File.WriteAllText(featureFile, features);
        if (zeit != null) File.WriteAllText(timeFile, zeit);
        return new LizenzCheckViewModel(featureFile, timeFile);
    }

    /// <summary>
    /// Grants DemoVersion and 3 doctors; the asserts show neither is taken from a refused file.
    /// </summary>
    private const string Features = "<FeatureLizenz><Features><Feature>DemoVersion</Feature></Features><AnzahlÄrzte>3</AnzahlÄrzte></FeatureLizenz>";
    private const string Zeit = "<ZeitLizenz><GültigBis>2099-12-31T00:00:00</GültigBis></ZeitLizenz>";

    [Theory]
    [InlineData(null, null, "Es wurde keine Lizenzdatei gefunden!")]
    [InlineData("<Lizenzdatei>" + Features + "</Lizenzdatei>", null, "Die Lizenzdatei ist nicht signiert.")]
    [InlineData("<Lizenzdatei>" + Features + "<Signatur>AAECAwQFBgcICQ==</Signatur></Lizenzdatei>",
                "<Lizenzdatei>" + Zeit + "<Signatur>AAECAwQFBgcICQ==</Signatur></Lizenzdatei>", "Die Lizenzdatei wurde verändert.")]
    [InlineData("<Lizenzdatei>" + Zeit + "<Signatur>AAECAwQFBgcICQ==</Signatur></Lizenzdatei>", null, "Die Lizenzdatei enthält keine FeatureLizenz.")]
    public void EveryLicenceFileIsRefusedAsBrokenNotExpired(string features, string zeit, string error)
    {
        using var vm = Check(features, zeit);

        // In every case all flags stay false and the doctor count stays 0.
        Assert.False(vm.LizenzOk);
        Assert.False(vm.Abgelaufen);
        Assert.False(vm.DemoVersion);
        Assert.Equal(0, vm.AnzahlÄrzte);
        Assert.Equal(error, vm.ErrorMessage);
    }
}
