/*
 * Exception whose message names the changed record's Id and its table.
 */
namespace solbetix.Model;

public class RecordWasChangedException : Exception
{
    public RecordWasChangedException(DatabaseObject dbObj) : base("Datensatz " + dbObj.Id + " in Tabelle " +
        dbObj.GetTableName() + " hat sich geändert")
    {
        ;
    }
}
