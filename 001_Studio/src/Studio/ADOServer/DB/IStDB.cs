/*
 * Enumerations for change operations, column value types, table creation options and query kinds;
 * StDBType skips 4, and UNKNOWN is 255, which fits in one byte.
 */
namespace Studio.ADOServer.DB
{   
    enum StDBChangeOperation
    {
        Insert = 0,
        Update = 1,
        Delete = 2
    }

    enum StDBType
    {
        BOOLEAN = 0,
        INTEGER = 1,
        REAL = 2,
        STRING = 3,
        DATETIME = 5,
        NULL = 6,
        UNKNOWN = 255,
    }
    enum CreateTableOption
    {
        CreatePK = 1,
        AddColumns = 2
    }

    enum StDBQueryType
    {
        Table,
        SqlSelect
    }
}
