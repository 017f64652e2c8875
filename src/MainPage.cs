using System;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using RennoTia.Models;

namespace RennoTia
{
    public partial class MainPage : ContentPage
    {
        public MainPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Navigates to the ConnectPage form
        /// </summary>
        void AddNewDevice(object sender, EventArgs e)
        {
            Application.Current.MainPage.Navigation.PushAsync(new ConnectPage());
        }

        /// <summary>
        /// Navigates to the DiscoverPage
        /// </summary>
        void OpenDiscoverPage(object sender, EventArgs e)
        {
            Application.Current.MainPage.Navigation.PushAsync(new DiscoverPage());
        }

        void ClearDatabase(object sender, EventArgs e)
        {
            App.DeviceDatabase.ClearDatabase();
            // Removes children from the front until the grid is empty.
            while (DeviceGrid.Children.Count > 0)
            {
                DeviceGrid.Children.RemoveAt(0);
            }
        }

        /// <summary>
        /// Create new PrinodorDevice object and add it to DeviceGrid
        /// </summary>
        /// <param name="device">Devices object contains all the neccessary informations about device</param>
        public int NewDevice(Devices device)
        {
            var prinodorDevice = new PrinodorDevice(device.Username, device.Passsword, device.IpAddress, device.Port, device.DeviceName, device.DeviceType, device.Id, device.IsSecure);
            // A device that gets no session and was never connected before is removed from the
            // database and not shown. Returns 0 in that case, 1 when it is added to the grid.
            if (prinodorDevice.SId == "" && !device.WasConnected)
            {
                App.DeviceDatabase.DeleteDevice(device.Id);
                return 0;
            }
            else
            {
                DeviceGrid.Children.Add(prinodorDevice);
                return 1;
            }
        }

        /// <summary>
        /// Loops through all devices, generate session id, and update states if device is sucessfully connected, else is set as inactive
        /// </summary>
        public void AppResumed()
        {
            // Every grid child must be a PrinodorDevice, or the cast throws.
            foreach (PrinodorDevice device in DeviceGrid.Children)
            {
                device.GenerateSId();
                // An empty SId means no session was obtained, so the device is shown as inactive.
                if (device.SId != "")
                {
                    device.DeviceActive();
                    device.UpdateStates();
                }
                else
                {
                    device.DeviceInactive();
                }
            }
        }

        /// <summary>
        /// Loops through all devices and stop update timer (fix issue on Android devices)
        /// </summary>
        public void AppSleep()
        {
            foreach (PrinodorDevice device in DeviceGrid.Children)
            {
                // Only stops status updates; the device stays in the grid and gets a new session
                // in AppResumed.
                device._statusUpdateTimer.Enabled = false;
            }
        }

        /// <summary>
        /// Return device in DeviceGrid by Ip address
        /// </summary>
        /// <param name="ipAddress">Device Ip address</param>
        public PrinodorDevice GetDeviceByIp(string ipAddress)
        {
            foreach (PrinodorDevice device in DeviceGrid.Children)
            {
                if (device.IpAddress == ipAddress)
                {
                    return device;
                }
            }
            return null;
        }

        /// <summary>
        /// Delete device from DeviceGrid
        /// </summary>
        /// <param name="ipAddress">Device ip address</param>
        /// <param name="deviceName">Device display name</param>
        /// <param name="id">unique identificator in database tabele (important)</param>
        public async void DeleteDevice(string ipAddress, string deviceName, int id)
        {
            bool delete = await DisplayAlert("Delete device", "Would you like to delete device " + deviceName + " (" + ipAddress + ")?", "Yes", "No");
            // Nothing is removed unless the user answers Yes.
            if (!delete) return;
            // The grid entry and the database row are both matched by the unique id.
            DeviceGrid.Children.Remove(DeviceGrid.Children.Cast<PrinodorDevice>().First(device => device.DeviceId == id));
            App.DeviceDatabase.DeleteDevice(id);
        }
    }
}
