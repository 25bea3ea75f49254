/*
 * Parses tag-length-value records from a byte buffer, defines the reader exception type and holds
 * the data read from a card. TlvObject.Create reads one tag byte and a short or long-form length,
 * then copies the value bytes. ValueAsNumber reads up to the last four value bytes as a big-endian
 * integer. VersichertenKarte raises PropertyChanged when its card type changes and also carries a
 * string dictionary and three stream properties.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System;

namespace solbetix.Cardreader.CtApi
{
  class TlvObject
  {
    public byte Tag;
    public uint Length;
    public byte[] Value;
    public uint TotalLength;

    /// <summary>
    /// A length byte with the high bit clear is the length itself, so 0x05 gives 5. Otherwise its
    /// low seven bits count the big-endian length bytes that follow, so 0x82 0x01 0x00 gives 256.
    /// TotalLength adds tag, length bytes and value, which lets a caller step to the next record.
    /// </summary>
    public static TlvObject Create(byte[] buffer, uint offset)
    {
      var result = new TlvObject();

      var p = offset;
      result.Tag = buffer[p++];
      var b = (uint)buffer[p++];
      if ((b & 0x80) == 0)
      {
        result.Length = b;
      }
      else
      {
        var n = b & 0x7f;
        // More than four length bytes could not fit in the uint length.
        if (n > 4)
          throw new CtApiException("TLV Objekt zu groß");
        b = 0;
        for (var i = 0; i < n; i++)
        {
          b = (b << 8) + buffer[p++];
        }
        result.Length = b;
      }
      // Rejects a length that would run past the end of the buffer before anything is copied.
      if (result.Length > (uint)buffer.Length - p)
        throw new CtApiException("TLV Objekt zu groß");
      result.Value = new byte[result.Length];
      for (var i = 0; i < result.Length; i++)
      {
        result.Value[i] = buffer[p + i];
      }
      result.TotalLength = p - offset + result.Length;
      return result;
    }

    /// <summary>
    /// Longer values keep only their last four bytes, so 01 02 03 04 05 gives 0x02030405.
    /// </summary>
    public int ValueAsNumber()
    {
      var count = Length;
      var result = 0;
      if (count > 4)
        count = 4;
      for (var i = 0; i < count; i++)
      {
        result = (result << 8) + Value[Length - count + i];
      }
      return result;
    }
  }

  public class CtApiException : Exception
  {
    public CtApiException(string msg)
      : base(msg)
    {
    }
    /// <summary>
    /// Appends the code in uppercase hex without a prefix, so 0x6A82 adds ", Fehlercode = 6A82".
    /// </summary>
    public CtApiException(string msg, uint errorCode) :
      base(msg + ", Fehlercode = " + errorCode.ToString("X"))
    {
    }
  }

    public class VersichertenKarte : INotifyPropertyChanged
    {
        private VersichertenKartenTyp kartenTyp;

        public VersichertenKarte()
        {
            Fields = new Dictionary<string, string>();
        }

        /// <summary>
        /// PropertyChanged fires only when the value really changes.
        /// </summary>
        public VersichertenKartenTyp KartenTyp
        {
            get { return kartenTyp; }
            set
            {
                if (kartenTyp != value)
                {
                    kartenTyp = value;
                    OnPropertyChanged(nameof(KartenTyp));
                }
            }
        }

        /// <summary>
        /// The constructor sets it to an empty dictionary, and only code in this assembly can
        /// replace it.
        /// </summary>
        public Dictionary<string, string> Fields { get; internal set; }

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        public event PropertyChangedEventHandler PropertyChanged;



        public Stream EGK_VD { get; set; }
        public Stream EGK_PD { get; set; }
        public Stream EGK_GVD { get; set; }
    }
}
