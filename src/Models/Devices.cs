/*
 * Maps one saved device to a row of the Devices table, with its login, its address, its display
 * fields and two flags.
 */
using SQLite;

namespace RennoTia.Models
{
    public class Devices
    {
        /// <summary>
        /// Stays 0 until the row is inserted. SaveDevice treats 0 as new and any other value as an
        /// update.
        /// </summary>
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string Username { get; set; }
        public string Passsword { get; set; }
        public string IpAddress { get; set; }
        public string Port { get; set; }
        public string DeviceName { get; set; }
        public string DeviceType { get; set; }
        public bool IsSecure { get; set; }
        public bool WasConnected { get; set; }

        /// <summary>
        /// sqlite-net needs a parameterless constructor to build objects from rows.
        /// </summary>
        public Devices()
        {

        }

        /// <summary>
        /// Leaves Id at 0 and Port unset, so SaveDevice stores the device as a new row.
        /// </summary>
        public Devices(string username, string password, string ipAddress, string deviceName, string deviceType, bool isSecure, bool wasConnected = false)
        {
            Username = username;
            Passsword = password;
            IpAddress = ipAddress;
            DeviceName = deviceName;
            DeviceType = deviceType;
            IsSecure = isSecure;
            WasConnected = wasConnected;
        }

    }
}
