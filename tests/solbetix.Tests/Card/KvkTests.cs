using solbetix.Cardreader.CtApi;
using Xunit;

namespace solbetix.Tests.Card;

public class KvkTests
{
    /// <summary>
    /// A KVK data template as the card holds it: tag 60 (long length form), fields in DIN 66003.
    /// </summary>
    internal static byte[] Template(params (byte Tag, string Text)[] fields)
    {
        var inner = fields.SelectMany(f => new[] { f.Tag, (byte)f.Text.Length }.Concat(f.Text.Select(c =>
            (byte)(c switch { 'Ä' => '[', 'Ö' => '\\', 'Ü' => ']', 'ä' => '{', 'ö' => '|', 'ü' => '}', 'ß' => '~', _ => c })))).ToArray();
        return [0x60, 0x81, (byte)inner.Length, .. inner, 0x00, 0x00];
    }

    [Fact]
    public void KvkTemplateDecodedIntoFields()
    {
        // CTAPI.LiesKVK hands the stream over at its end
        var stream = new MemoryStream();
        stream.Write(Template((0x80, "AOK Bayern"), (0x81, "8800001"), (0x85, "Jürgen"), (0x87, "Weiß"), (0x89, "Königsweg 5"), (0x8D, "1229")));

        var fields = ASN1Decoder.Decode(stream);

        Assert.Equal("AOK Bayern", fields["80"]);
        Assert.Equal("Jürgen", fields["85"]);
        Assert.Equal("Weiß", fields["87"]);
        Assert.Equal("Königsweg 5", fields["89"]);
        Assert.Equal("1229", fields["8D"]);
        Assert.Equal(6, fields.Count);
    }

    [Fact]
    public void DataWithoutTemplateOrCutShortIsRefused()
    {
        Assert.Throws<CtApiException>(() => ASN1Decoder.Decode(new MemoryStream([0x80, 0x02, 0x41, 0x42])));
        var cut = Template((0x80, "AOK Bayern"))[..8];
        Assert.Throws<CtApiException>(() => ASN1Decoder.Decode(new MemoryStream(cut)));
    }
}
