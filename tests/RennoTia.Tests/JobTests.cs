/*
 * Runs each job of the app through one shared App on Phone.Platform's main thread, against an HTTP
 * outlet on a free loopback port. The static constructor points the store at a new temporary
 * folder, starts the main thread and builds the app once. Before every test, the instance
 * constructor empties the store, the main page, the collected alerts and the outlet's outputs.
 * Most tests do all their steps inside one Platform.Run so the app's UI code runs on the main
 * thread. Those that wait on the cards' status timers step outside it and poll with WaitFor, since
 * the timers post their updates to that same thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Outlet;
using Phone;
using RennoTia.Models;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xunit;

namespace RennoTia.Tests
{
    /// <summary>
    /// One test a job of the app, started as stubs/Phone starts it, against the outlet stand-in.
    /// App.AppBase and App.DeviceDatabase are static, so the tests share one app and one store and
    /// run one after another in this class, each from an empty store and main page.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// Built once in the static constructor and shared by every test; only its pages and store
        /// are reset between tests.
        /// </summary>
        private static readonly App _app;
        /// <summary>
        /// FreePort releases the port before the outlet below binds it; every Connect that keeps
        /// the default port talks to this outlet.
        /// </summary>
        private static readonly int _port = FreePort();
        private static readonly OutletDevice _outlet = OutletDevice.Start(_port, false);
        /// <summary>
        /// Alerts stay here unanswered, in the order raised; a test answers one with SetResult, and
        /// only then does the app's code awaiting that alert go on.
        /// </summary>
        private static readonly List<AlertArguments> _alerts = new List<AlertArguments>();

        static JobTests()
        {
            // On Unix, .NET takes the local application data folder from XDG_DATA_HOME, so
            // SQLiteConnectionProvider puts RennoTia.db3 in a new temporary folder for each run.
            // This has to happen before the app is built.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory().FullName);
            // The outlet answers from this process's thread pool, where the cards' status timers
            // block on their requests to it: enough threads from the start keep it answering.
            ThreadPool.SetMinThreads(32, 32);
            // Init must come first: Run queues its action for the main thread that Init starts,
            // and without that thread Run would wait forever.
            Platform.Init();
            App app = null;
            Platform.Run(() =>
            {
                app = new App();
                app.MainPage.IsPlatformEnabled = true;
                App.AppBase.IsPlatformEnabled = true;
                // DisplayAlert sends this message; collecting it instead of answering it leaves
                // the app waiting at that alert until a test decides.
                MessagingCenter.Subscribe<Page, AlertArguments>(app, Page.AlertSignalName, (page, alert) => _alerts.Add(alert));
            });
            // A static readonly field can't be assigned inside a lambda, so the app comes out
            // through a local.
            _app = app;
        }

        /// <summary>
        /// xUnit makes a new instance for each test, so this runs before every one, on the main
        /// thread.
        /// </summary>
        public JobTests()
        {
            Platform.Run(() =>
            {
                App.AppBase.AppSleep();
                App.DeviceDatabase.ClearDatabase();
                DeviceGrid.Children.Clear();
                // Returns to the root page, so a test that ended on the connect or discover form
                // leaves nothing open for the next.
                _app.MainPage.Navigation.PopToRootAsync();
                _alerts.Clear();
                // All four outputs off; a test that turns some on sets only the ones it checks.
                Array.Clear(_outlet.Outputs);
            });
        }

        private static StackLayout DeviceGrid => App.AppBase.FindByName<StackLayout>("DeviceGrid");

        /// <summary>
        /// The cast throws if DeviceGrid ever holds a child that isn't a PrinodorDevice.
        /// </summary>
        private static List<PrinodorDevice> Cards => DeviceGrid.Children.Cast<PrinodorDevice>().ToList();

        private static Page CurrentPage => ((NavigationPage)_app.MainPage).CurrentPage;

        /// <summary>
        /// The card's master switch, then the switches of outputs 1 to 4.
        /// </summary>
        private static IEnumerable<bool> Switches(PrinodorDevice card) => card.Descendants().OfType<Switch>().Select(s => s.IsToggled);

        /// <summary>
        /// Single throws when the page shows no toolbar item, or more than one, with that text;
        /// Activate is what a tap on the item runs.
        /// </summary>
        private static void Tap(string toolbarItem)
        {
            ((IMenuItemController)CurrentPage.ToolbarItems.Single(item => item.Text == toolbarItem)).Activate();
        }

        /// <summary>
        /// Opens the connect form (unless it is open), fills it in as a user does and taps CONNECT.
        /// </summary>
        private static void Connect(int port, string password = "admin", bool https = false, string host = "127.0.0.1")
        {
            if (CurrentPage == App.AppBase)
            {
                Tap("Add");
            }
            List<Entry> entries = CurrentPage.Descendants().OfType<Entry>().ToList();
            entries[0].Text = host + ":" + port;
            entries[3].Text = password;
            // The form's only switch chooses HTTPS, and its only button connects.
            CurrentPage.Descendants().OfType<Switch>().Single().IsToggled = https;
            CurrentPage.Descendants().OfType<Button>().Single().SendClicked();
        }

        /// <summary>
        /// Saves a row straight to the store, as if added on an earlier run, without contacting the
        /// address; SaveDevice fills in the Id.
        /// </summary>
        private static Devices Store(int port, bool wasConnected)
        {
            var device = new Devices("admin", "admin", "127.0.0.1:" + port, "Stored", "Prinodor 4All", false, wasConnected);
            App.DeviceDatabase.SaveDevice(device);
            return device;
        }

        /// <summary>
        /// Tries up to 100 times, 100 ms apart, so about ten seconds, then fails the test. Each
        /// check goes through Run, queued behind whatever the cards' timers have posted, so it sees
        /// their updates; called from the main thread, the sleeps would hold those updates back.
        /// </summary>
        private static void WaitFor(Func<bool> condition)
        {
            bool met = false;
            for (int i = 0; i < 100 && !met; i++)
            {
                Thread.Sleep(100);
                Platform.Run(() => met = condition());
            }
            Assert.True(met);
        }

        /// <summary>
        /// Port 0 lets the system pick an unused port. Once it is released, a device stored at it
        /// finds nothing listening unless a test starts an outlet there.
        /// </summary>
        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Port 1 only fills the address; nothing is contacted. Saving a device that already has an
        /// Id updates its row, so two devices saved three times still count 2.
        /// </summary>
        [Fact]
        public void StoreSavesFindsUpdatesAndDeletesDevices()
        {
            Devices device = Store(1, false);
            Assert.NotEqual(0, device.Id);
            device.DeviceName = "Desk";
            App.DeviceDatabase.SaveDevice(device);
            Store(2, false);
            Assert.Equal("Desk", App.DeviceDatabase.GetDevice(device.Id).DeviceName);
            Assert.Equal(2, App.DeviceDatabase.DeviceCount());
            App.DeviceDatabase.DeleteDevice(device.Id);
            Assert.Null(App.DeviceDatabase.GetDevice(device.Id));
            App.DeviceDatabase.ClearDatabase();
            Assert.Equal(0, App.DeviceDatabase.DeviceCount());
        }

        /// <summary>
        /// Three rows: one at the running outlet, plus a never-connected one and a once-connected
        /// one at ports with nothing listening. Start keeps the once-connected device as a disabled
        /// card and deletes the never-connected row.
        /// </summary>
        [Fact]
        public void StartShowsStoredDevices()
        {
            Platform.Run(() =>
            {
                _outlet.Outputs[0] = true;
                Store(_port, false);
                Devices neverConnected = Store(FreePort(), false);
                Store(FreePort(), true);
                _app.SendStart();
                Assert.True(Cards[0].IsEnabled);
                // The first three labels of a card come before the output names, which are the
                // outlet's descriptions.
                Assert.Equal(new[] { "Outlet 1", "Outlet 2", "Outlet 3", "Outlet 4" }, Cards[0].Descendants().OfType<Label>().Skip(3).Select(l => l.Text));
                // Master first, then outputs 1 to 4; with only output 1 on, the master reads on
                // too.
                Assert.Equal(new[] { true, true, false, false, false }, Switches(Cards[0]));
                Assert.Null(App.DeviceDatabase.GetDevice(neverConnected.Id));
                Assert.False(Cards[1].IsEnabled);
                Assert.Equal(2, Cards.Count);
            });
        }

        /// <summary>
        /// After this Connect the main page is back on top, so the next one taps Add. The failed
        /// one leaves the form open, and the third Connect fills in that same form again.
        /// </summary>
        [Fact]
        public void AddDevice()
        {
            Platform.Run(() =>
            {
                Connect(_port);
                Assert.Same(App.AppBase, CurrentPage);
                Assert.True(Assert.Single(Cards).IsEnabled);
                Assert.True(App.DeviceDatabase.GetDevices().Single().WasConnected);

                Connect(_port, "wrong");
                Connect(FreePort());
                Assert.All(_alerts, alert => Assert.Equal("Unable to connect to your device.", alert.Title));
                Assert.Equal(2, _alerts.Count);
                Assert.IsType<ConnectPage>(CurrentPage);
                Assert.Single(Cards);
                Assert.Equal(1, App.DeviceDatabase.DeviceCount());
            });
        }

        /// <summary>
        /// A second outlet, over HTTPS, on its own port; its certificate is trusted while it runs,
        /// and stopping it at the end removes that trust.
        /// </summary>
        [Fact]
        public void AddDeviceOverHttps()
        {
            int port = FreePort();
            OutletDevice outlet = OutletDevice.Start(port, true);
            Platform.Run(() =>
            {
                Connect(port, https: true);
                Assert.True(Assert.Single(Cards).IsEnabled);
                Assert.True(App.DeviceDatabase.GetDevices().Single().IsSecure);

                // The outlet's certificate is issued for 127.0.0.1, not for localhost.
                Connect(port, https: true, host: "localhost");
                // Only the localhost attempt raised an alert; the first connect succeeded.
                Assert.Equal("Unable to connect to your device.", _alerts.Single().Title);
                Assert.Single(Cards);
            });
            outlet.Server.StopAsync().Wait();
        }

        /// <summary>
        /// switches[0] is the master. Each toggle reaches the outlet before the next assertion on
        /// this thread runs; for n = 2 the outputs read off, on, off, off.
        /// </summary>
        [Fact]
        public void SwitchOneOutput()
        {
            Platform.Run(() =>
            {
                Connect(_port);
                List<Switch> switches = Cards[0].Descendants().OfType<Switch>().ToList();
                for (int n = 1; n <= 4; n++)
                {
                    switches[n].IsToggled = true;
                    Assert.Equal(Enumerable.Range(1, 4).Select(output => output == n), _outlet.Outputs);
                    switches[n].IsToggled = false;
                    Assert.All(_outlet.Outputs, Assert.False);
                }
            });
        }

        [Fact]
        public void SwitchAllOutputs()
        {
            Platform.Run(() =>
            {
                Connect(_port);
                Switch master = Cards[0].Descendants().OfType<Switch>().First();
                master.IsToggled = true;
                Assert.All(_outlet.Outputs, Assert.True);
                master.IsToggled = false;
                Assert.All(_outlet.Outputs, Assert.False);
            });
        }

        /// <summary>
        /// The waits run off the main thread so the card's status timer can post its update. With
        /// output 2 on, the switches read master on, then off, on, off, off.
        /// </summary>
        [Fact]
        public void CardFollowsTheOutlet()
        {
            Platform.Run(() => Connect(_port));
            _outlet.Outputs[1] = true;
            WaitFor(() => Switches(Cards[0]).SequenceEqual(new[] { true, false, true, false, false }));
            _outlet.Outputs[1] = false;
            WaitFor(() => !Switches(Cards[0]).Contains(true));
        }

        /// <summary>
        /// The long press asks first: answering false keeps the card and its row, and answering
        /// true to the second alert removes both.
        /// </summary>
        [Fact]
        public void DeleteDeviceByLongPress()
        {
            Platform.Run(() =>
            {
                Connect(_port);
                var body = (MR.Gestures.Grid)Cards[0].Content;
                body.RaiseLongPressing();
                Assert.Equal("Delete device", _alerts.Single().Title);
                _alerts[0].SetResult(false);
                Assert.Single(Cards);
                Assert.Equal(1, App.DeviceDatabase.DeviceCount());

                body.RaiseLongPressing();
                _alerts[1].SetResult(true);
                Assert.Empty(Cards);
                Assert.Equal(0, App.DeviceDatabase.DeviceCount());
            });
        }

        /// <summary>
        /// Two connects to the same outlet, then Clear from the toolbar empties both page and
        /// store.
        /// </summary>
        [Fact]
        public void ClearEmptiesStoreAndMainPage()
        {
            Platform.Run(() =>
            {
                Connect(_port);
                Connect(_port);
                Tap("Clear");
                Assert.Empty(Cards);
                Assert.Equal(0, App.DeviceDatabase.DeviceCount());
            });
        }

        [Fact]
        public void SleepStopsUpdatesAndResumeLogsCardsInAgain()
        {
            int laterPort = FreePort();
            Platform.Run(() =>
            {
                // All three rows are marked once connected: one at the shared outlet, one at
                // laterPort with nothing listening yet and one at a port that stays closed.
                Store(_port, true);
                Store(laterPort, true);
                Store(FreePort(), true);
                _app.SendStart();
                _app.SendSleep();
            });
            // Changed while the app sleeps; 1.5 s later the first card still shows nothing on, so
            // no update reached it meanwhile.
            _outlet.Outputs[0] = true;
            Thread.Sleep(1500);
            Platform.Run(() => Assert.DoesNotContain(true, Switches(Cards[0])));

            // The second outlet comes up only now. Resume shows each card's current outputs at
            // once and enables the second card, while the third card stays disabled.
            OutletDevice later = OutletDevice.Start(laterPort, false);
            later.Outputs[1] = true;
            Platform.Run(() =>
            {
                _app.SendResume();
                Assert.Equal(new[] { true, true, false, false, false }, Switches(Cards[0]));
                Assert.Equal(new[] { true, false, true, false, false }, Switches(Cards[1]));
                Assert.True(Cards[1].IsEnabled);
                Assert.False(Cards[2].IsEnabled);
            });
            // These changes come after resume and can only arrive through the timers: Last is
            // output 4 of card 0, and ElementAt(3) is output 3 of card 1.
            _outlet.Outputs[3] = true;
            later.Outputs[2] = true;
            WaitFor(() => Switches(Cards[0]).Last() && Switches(Cards[1]).ElementAt(3));
        }

        /// <summary>
        /// Both the discover form's only button and, after going back, the label starting "Don't
        /// see" open the connect form.
        /// </summary>
        [Fact]
        public void DiscoverPageOpensTheConnectForm()
        {
            Platform.Run(() =>
            {
                Tap("Discover");
                Assert.IsType<DiscoverPage>(CurrentPage);
                CurrentPage.Descendants().OfType<Button>().Single().SendClicked();
                Assert.IsType<ConnectPage>(CurrentPage);

                _app.MainPage.Navigation.PopAsync();
                Label manually = CurrentPage.Descendants().OfType<Label>().Single(l => l.Text.StartsWith("Don't see"));
                ((TapGestureRecognizer)manually.GestureRecognizers.Single()).SendTapped(manually);
                Assert.IsType<ConnectPage>(CurrentPage);
            });
        }
    }
}
