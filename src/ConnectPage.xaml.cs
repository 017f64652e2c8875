using System;
using System.Runtime.CompilerServices;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using RennoTia.Models;

namespace RennoTia
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ConnectPage : ContentPage
	{
		/// <summary>
		/// Fills the model picker and preselects its third entry, so SelectedItem is never null
		/// when ConnectToDevice reads it.
		/// </summary>
		public ConnectPage ()
		{
			InitializeComponent ();
            // Values for the picker
            FormTypePicker.Items.Add("Prinodor 4");
            FormTypePicker.Items.Add("Prinodor 4C");
            FormTypePicker.Items.Add("Prinodor 4All");
            // Initial selection for the picker
            FormTypePicker.SelectedIndex = 2;
        }
        // Function called after clicking the submit button that tries to connect a network device
        private void ConnectToDevice (object sender, EventArgs e)
        {
            // Entry extraction
            string username = FormUsername.Text ?? "admin";
            // Empty fields fall back to these defaults, but text the user cleared may be an empty
            // string rather than null, and that passes through unchanged.
            string password = FormPassword.Text ?? "admin";
            string ip = FormIpAddress.Text ?? "192.168.1.100";
            string name = FormDeviceName.Text ?? "MyPrinodor";
            string type = FormTypePicker.SelectedItem.ToString();
            bool is_secure = IsSecureSwitch.IsToggled;
            // Not known to be online until NewDevice below has reached it
            bool wasConnected = false;

            Devices newDevice = new Devices(username, password, ip, name, type, is_secure, wasConnected);

            // Save the settings for this device in case it turns out to be online
            App.DeviceDatabase.SaveDevice(newDevice);
            // The device is stored before the online check and stays stored even when NewDevice
            // returns something other than 1; only a result of 1 marks it connected and leaves the
            // page.
            if (App.AppBase.NewDevice(newDevice) == 1)
            {
                // If the device is online as this point, the "connected" attribute is set - no further check (without hiding the app) is necessary
                newDevice.WasConnected = true;
                // Saved a second time so the stored entry carries WasConnected.
                App.DeviceDatabase.SaveDevice(newDevice);
                _ = Application.Current.MainPage.Navigation.PopToRootAsync(true);
            }
        }
    }
}
