/*
 * Stores and reads Devices rows through one SQLite connection taken from the platform's ISQLite
 * implementation. The constructor opens that connection and creates the table if it is missing, so
 * every other method can assume the table exists. Each method locks a static object, which
 * serializes access across all instances.
 */
using RennoTia.Models;
using SQLite;
using System.Linq;
using Xamarin.Forms;

namespace RennoTia.Data
{
    public class DeviceDatabaseController
    {
        SQLiteConnection database;
        static readonly object locker = new object();
        public DeviceDatabaseController()
        {
            database = DependencyService.Get<ISQLite>().GetConnection();
            database.CreateTable<Devices>();
        }

        public Devices GetDevice(int id)
        {
            lock (locker)
            {
                if (database.Table<Devices>().Count() == 0)
                {
                    return null;
                }
                else
                {
                    return database.Find<Devices>(id);
                } 
            }
        }

        /// <summary>
        /// The lock covers only building the query. TableQuery runs when the caller enumerates it,
        /// and that happens outside the lock.
        /// </summary>
        public TableQuery<Devices> GetDevices()
        {
            lock (locker)
            {
                return database.Table<Devices>();
            }
        }
        public int DeviceCount()
        {
            lock (locker)
            {
                return database.Table<Devices>().Count();
            }
        }        

        public int SaveDevice(Devices device)
        {
            lock (locker)
            {
                // Id 0 marks a device that has not been stored yet, because AutoIncrement ids
                // start at 1. Update hands back the existing Id, but Insert returns sqlite-net's
                // row count, so an insert yields 1 and not the new Id.
                if (device.Id != 0)
                {
                    database.Update(device);
                    return device.Id;
                }
                else
                {
                    return database.Insert(device);
                }
            }
        }

        public int DeleteDevice(int id)
        {
            lock (locker)
            {
                return database.Delete<Devices>(id);
            }
        }

        public int ClearDatabase()
        {
            lock (locker)
            {
                return database.DeleteAll<Devices>();
            }
        }
    }
}
