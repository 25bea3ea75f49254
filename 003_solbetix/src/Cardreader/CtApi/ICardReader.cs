using System;

namespace solbetix.Cardreader.CtApi
{
    /// <summary>
    /// A card reader that CardReaderManager can run on its worker thread.
    /// </summary>
    public interface ICardReader
    {
        VersichertenKarte KarteEinlesen();
        bool AbortCurrentOperation { get; set; }
        event EventHandler InsertCard;
        event EventHandler RemoveCard;
        int Port { get; set; }
        string Name { get; }
        string Id { get; }
    }

    public enum VersichertenKartenTyp
    {
        KVK,
        EGK
    }
}
