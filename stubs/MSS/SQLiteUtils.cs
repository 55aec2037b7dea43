// Stand-in for the field-sales system's SQLiteUtils library: only the type, which the host hands
// to pServicos and the driver does not call.
namespace SQLiteUtils
{
    public class cSQLiteDatabase
    {
    }
}
