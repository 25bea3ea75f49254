using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace solbetix.Cardreader.CtApi
{
    /// <summary>
    /// Decodes the KVK template (tag 60) into its fields, keyed by the hex tag ("80".."90").
    /// </summary>
    public static class ASN1Decoder
    {
        public static Dictionary<string, string> Decode(Stream stream)
        {
            // The card reader hands the stream over at its end, so it is read from the start.
            var data = new byte[stream.Length];
            stream.Position = 0;
            stream.ReadExactly(data);

            var template = TlvObject.Create(data, 0);
            if (template.Tag != 0x60) throw new CtApiException("Keine gültigen KVK-Daten");

            var fields = new Dictionary<string, string>();
            uint offset = 0;
            while (offset < template.Length)
            {
                var field = TlvObject.Create(template.Value, offset);
                fields[field.Tag.ToString("X2")] = Din66003(field.Value);
                offset += field.TotalLength;
            }
            return fields;
        }

        /// <summary>
        /// The KVK stores text in DIN 66003, the German variant of 7-bit ASCII.
        /// </summary>
        private static string Din66003(byte[] value)
        {
            var sb = new StringBuilder(value.Length);
            foreach (var b in value)
            {
                sb.Append(b switch
                {
                    0x40 => '§',
                    0x5B => 'Ä',
                    0x5C => 'Ö',
                    0x5D => 'Ü',
                    0x7B => 'ä',
                    0x7C => 'ö',
                    0x7D => 'ü',
                    0x7E => 'ß',
                    _ => (char)b
                });
            }
            return sb.ToString();
        }
    }
}
