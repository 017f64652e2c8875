/*
 * Starts the app with one shared main page inside a navigation page, hands it each stored device
 * on start, and passes sleep and resume on to that page.
 */
using Xamarin.Forms;
using RennoTia.Models;
using RennoTia.Data;

namespace RennoTia
{
    public partial class App : Application
    {
        /// <summary>
        /// Static, so it already exists when the constructor wraps it and when lifecycle handlers
        /// call it.
        /// </summary>
        public static MainPage AppBase = new MainPage();
        private static DeviceDatabaseController deviceDatabase;

        public App()
        {
            InitializeComponent();
            MainPage = new NavigationPage(AppBase);
        }

        protected override void OnStart()
        {
            // The database getter creates the controller on this first use.
            foreach (Devices device in DeviceDatabase.GetDevices())
            {
               AppBase.NewDevice(device);
            }
        }

        protected override void OnSleep()
        {
            AppBase.AppSleep();
        }

        protected override void OnResume()
        {
            AppBase.AppResumed();
        }

        public static DeviceDatabaseController DeviceDatabase
        {
            get
            {
                // The controller is created only on first access and then reused.
                if (deviceDatabase == null)
                {
                    deviceDatabase = new DeviceDatabaseController();
                }
                return deviceDatabase;
            }
        }
    }
}
