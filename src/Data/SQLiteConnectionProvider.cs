using System;
using System.IO;
using RennoTia.Data;
using SQLite;
using Xamarin.Forms;

[assembly: Dependency(typeof(SQLiteConnectionProvider))]
namespace RennoTia.Data
{
    /// <summary>
    /// Opens the device store in the user's local application data folder.
    /// </summary>
    public class SQLiteConnectionProvider : ISQLite
    {
        public SQLiteConnection GetConnection()
        {
            string folder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create);
            return new SQLiteConnection(Path.Combine(folder, "RennoTia.db3"));
        }
    }
}
