/*
 * Gives the data layer the SQLite connection that each platform supplies.
 */
using SQLite;

namespace RennoTia.Data
{
    public interface ISQLite
    {
        SQLiteConnection GetConnection();
    }
}
