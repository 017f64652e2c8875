/*
 * Shows one device as a card and keeps its switches in step with the device's outputs. The
 * constructor logs in through PrinodorCommunicator. With a session id it loads the output names,
 * lays out the grid, attaches handlers, reads the current states and starts a one-second polling
 * timer; without one it shows placeholder names on a disabled card. Flipping a switch sends a
 * command for that output, or for all four from the master switch. Handlers are detached whenever
 * code sets IsToggled from device data, so refreshed states are not sent back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using MR.Gestures;
using RennoTia.Models;
using Xamarin.Forms;
using Grid = MR.Gestures.Grid;
using Label = MR.Gestures.Label;
using Switch = MR.Gestures.Switch;

namespace RennoTia
{
    public class PrinodorDevice : Xamarin.Forms.Frame
    {
        /// <summary>
        /// MR.Gestures Grid, which supplies the LongPressing event used to delete the card.
        /// </summary>
        private readonly Grid _body;
        private readonly int _id;
        private readonly Label _deviceIpAddress;
        private readonly Label _devicePort;
        private readonly Label _deviceName;
        private readonly Label _deviceType;
        public readonly string IpAddress;
        public readonly string Port;
        public int DeviceId => _id;
        private readonly Switch _masterSwitch;
        private readonly PrinodorCommunicator _communicator;
        private readonly Label _output1;
        private readonly Label _output2;
        private readonly Label _output3;
        private readonly Label _output4;
        private readonly Switch _outToggle1;
        private readonly Switch _outToggle2;
        private readonly Switch _outToggle3;
        private readonly Switch _outToggle4;
        private readonly string _password;
        private readonly string _username;
        private readonly bool _isSecure;
        /// <summary>
        /// True while SwitchClickAction1 to SwitchClickAction4 are subscribed. The Enable and
        /// Remove methods check it, so handlers are not added twice or removed when absent.
        /// </summary>
        private bool _isToggleable;
        /// <summary>
        /// Plays the same role for MasterSwitchAction on the master switch.
        /// </summary>
        private bool _masterIsToggleable;
        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread, which is why
        /// UpdateStatesAsync moves its UI work to the main thread. With AutoReset it fires every
        /// 1000 ms, and a new tick can start before a slow poll has finished.
        /// </summary>
        public readonly System.Timers.Timer _statusUpdateTimer;
        /// <summary>
        /// Holds the session id from GetSessionId; an empty string means the login failed. Every
        /// command and poll sends the value current at that moment.
        /// </summary>
        public string SId;

        public PrinodorDevice(string username, string password, string ipAddress, string port, string deviceName,
            string deviceType, int deviceId,bool isSecure)
        {
            // Eight rows of automatic height, of which Init fills rows 0 to 6.
            _body = new Grid
            {
                RowDefinitions =
                {
                    new RowDefinition {Height = GridLength.Auto},
                    new RowDefinition {Height = GridLength.Auto},
                    new RowDefinition {Height = GridLength.Auto},
                    new RowDefinition {Height = GridLength.Auto},
                    new RowDefinition {Height = GridLength.Auto},
                    new RowDefinition {Height = GridLength.Auto},
                    new RowDefinition {Height = GridLength.Auto},
                    new RowDefinition {Height = GridLength.Auto},
                }
            };

            _masterSwitch = new Switch {HorizontalOptions = LayoutOptions.End};
            _outToggle1 = new Switch {HorizontalOptions = LayoutOptions.End};
            _outToggle2 = new Switch {HorizontalOptions = LayoutOptions.End};
            _outToggle3 = new Switch {HorizontalOptions = LayoutOptions.End};
            _outToggle4 = new Switch {HorizontalOptions = LayoutOptions.End};
            // Starts stopped and is enabled only after a successful login or later by
            // DeviceActive.
            _statusUpdateTimer = new System.Timers.Timer
            {
                Interval = 1000,
                AutoReset = true
            };

            _username = username;
            _password = password;
            IpAddress = ipAddress;
            Port = port;
            _id = deviceId;
            _isSecure = isSecure;
            _communicator = new PrinodorCommunicator(IpAddress, port, _isSecure);
            // Logs in and blocks the constructing thread, so the communicator must exist first.
            // The result chooses between the two branches below.
            GenerateSId();
            Padding = new Thickness(10, 10, 10, 10);
            BackgroundColor = Color.White;
            Margin = new Thickness(10, 10, 10, 10);

            _deviceName = new Label {Text = deviceName, FontSize = 24};
            _deviceIpAddress = new Label {Text = ipAddress};
            _devicePort = new Label {Text = port};
            _deviceType = new Label {Text = deviceType};

            // Subscribed in both branches, so a card that began unavailable starts polling once
            // DeviceActive enables the timer.
            _statusUpdateTimer.Elapsed += UpdateStatesAsync;
            if (SId != "")
            {
                // Needs at least four names, or names[3] throws. Parse errors from GetOutputNames
                // also propagate out of the constructor.
                var names = _communicator.GetOutputNames(SId);
                _output1 = new Label {Text = names[0]};
                _output2 = new Label {Text = names[1]};
                _output3 = new Label {Text = names[2]};
                _output4 = new Label {Text = names[3]};
                // Init adds the controls before any handler is attached, and UpdateStates sets the
                // starting positions with the handlers detached.
                Init(true);
                EnableToggleEvent();
                EnableMasterToggleEvent();
                UpdateStates();
                _statusUpdateTimer.Enabled = true;
            }
            else
            {
                // Placeholder labels for a failed login. Init(false) then disables the card, and
                // no handlers are attached until DeviceActive runs.
                _output1 = new Label {Text = "outlet_1"};
                _output2 = new Label {Text = "outlet_2"};
                _output3 = new Label {Text = "outlet_3"};
                _output4 = new Label {Text = "outlet_4"};
                Init(false);
            }
        }

        /// <summary>
        /// Overwrites SId with a fresh login result. An empty string after a failure is stored as
        /// well, and GetSessionId has already shown its alert.
        /// </summary>
        public void GenerateSId()
        {
            SId = _communicator.GetSessionId(_username, _password, IpAddress);
        }

        /// <summary>
        /// Long-press handler on the grid. It passes this card's address, its current name and its
        /// database id to the app-level delete.
        /// </summary>
        public void DeleteDevice(object sender, LongPressEventArgs e)
        {
            App.AppBase.DeleteDevice(IpAddress, _deviceName.Text, _id);
        }

        /// <summary>
        /// Synchronous refresh used by the constructor. OutStates returns states in document order
        /// and can be empty, in which case states[0] throws.
        /// </summary>
        public void UpdateStates()
        {
            List<bool> states = _communicator.OutStates(SId);
            RemoveMasterToggleEvent();
            // The master switch is on when any output is on. States false, true, false, false turn
            // it on, and four false turn it off.
            _masterSwitch.IsToggled = states.Contains(true);
            EnableMasterToggleEvent();

            RemoveToggleEvent();
            _outToggle1.IsToggled = states[0];
            _outToggle2.IsToggled = states[1];
            _outToggle3.IsToggled = states[2];
            _outToggle4.IsToggled = states[3];
            EnableToggleEvent();
        }

        /// <summary>
        /// Timer callback. OutStatesAsync returns four entries with false for any output it could
        /// not read, so a failed poll shows every switch as off.
        /// </summary>
        private async void UpdateStatesAsync(object sender, System.EventArgs e)
        {
            List<bool> states = await _communicator.OutStatesAsync(SId);
            Device.BeginInvokeOnMainThread(() =>
            {
                RemoveMasterToggleEvent();
                // Assigns IsToggled only when the value differs, so Toggled is not raised for
                // positions that did not change.
                if (_masterSwitch.IsToggled != states.Contains(true))
                _masterSwitch.IsToggled = states.Contains(true);
                EnableMasterToggleEvent();

                RemoveToggleEvent();
                // The catch logs the stack trace and the list size if indexing the states fails,
                // leaving the remaining switches untouched. EnableToggleEvent still runs
                // afterwards.
                try
                {
                    if (_outToggle1.IsToggled != states[0])
                        _outToggle1.IsToggled = states[0];
                    if (_outToggle2.IsToggled != states[1])
                        _outToggle2.IsToggled = states[1];
                    if (_outToggle3.IsToggled != states[2])
                        _outToggle3.IsToggled = states[2];
                    if (_outToggle4.IsToggled != states[3])
                        _outToggle4.IsToggled = states[3];
                }
                catch (Exception ex)
                {
                    Debug.WriteLine("### EXCEPTION: " + ex.StackTrace);
                    Debug.WriteLine("    states.length: " + states.Count);
                }
                EnableToggleEvent();
            });
        }

        /// <summary>
        /// Runs after the user flips the switch, so IsToggled already holds the new position: on
        /// sends 1 and off sends 0 to outlet 1. The handlers for outlets 2 to 4 work the same way.
        /// </summary>
        private void SwitchClickAction1(object sender, ToggledEventArgs e)
        {
            _communicator.OutletSet(1, _outToggle1.IsToggled ? 1 : 0, SId);
        }

        private void SwitchClickAction2(object sender, ToggledEventArgs e)
        {
            _communicator.OutletSet(2, _outToggle2.IsToggled ? 1 : 0, SId);
        }

        private void SwitchClickAction3(object sender, ToggledEventArgs e)
        {
            _communicator.OutletSet(3, _outToggle3.IsToggled ? 1 : 0, SId);
        }

        private void SwitchClickAction4(object sender, ToggledEventArgs e)
        {
            _communicator.OutletSet(4, _outToggle4.IsToggled ? 1 : 0, SId);
        }

        /// <summary>
        /// Detaches the four output handlers. It is paired with EnableToggleEvent around each
        /// programmatic change to the output switches.
        /// </summary>
        private void RemoveToggleEvent()
        {
            if (_isToggleable)
            {
                _isToggleable = !_isToggleable;
                _outToggle1.Toggled -= SwitchClickAction1;
                _outToggle2.Toggled -= SwitchClickAction2;
                _outToggle3.Toggled -= SwitchClickAction3;
                _outToggle4.Toggled -= SwitchClickAction4;
            }
        }

        /// <summary>
        /// The flag check stops a second call from adding duplicate handlers, which would send
        /// every command twice.
        /// </summary>
        private void EnableToggleEvent()
        {
            if (!_isToggleable)
            {
                _isToggleable = !_isToggleable;
                _outToggle1.Toggled += SwitchClickAction1;
                _outToggle2.Toggled += SwitchClickAction2;
                _outToggle3.Toggled += SwitchClickAction3;
                _outToggle4.Toggled += SwitchClickAction4;
            }
        }

        /// <summary>
        /// Follows the same flag-guarded pattern for the master switch.
        /// </summary>
        private void RemoveMasterToggleEvent()
        {
            if (_masterIsToggleable)
            {
                _masterIsToggleable = !_masterIsToggleable;
                _masterSwitch.Toggled -= MasterSwitchAction;
            }
        }

        private void EnableMasterToggleEvent()
        {
            if (!_masterIsToggleable)
            {
                _masterIsToggleable = !_masterIsToggleable;
                _masterSwitch.Toggled += MasterSwitchAction;
            }
        }

        /// <summary>
        /// Sends the master position to all four outputs in one request. The individual switches
        /// pick up the change on the next poll.
        /// </summary>
        private void MasterSwitchAction(object sender, ToggledEventArgs e)
        {
            _communicator.OutletSetAll(_masterSwitch.IsToggled ? 1 : 0, SId);
        }


        public void SetName(string name)
        {
            _deviceName.Text = name;
        }

        /// <summary>
        /// Name and master switch share row 0, the address takes row 1 and the type row 2, and each
        /// output label sits beside its switch in rows 3 to 6.
        /// </summary>
        public void Init(bool available)
        {
            Content = _body;
            _body.Children.Add(_deviceName);
            _deviceName.SetValue(Grid.RowProperty, 0);
            _body.Children.Add(_masterSwitch);
            _masterSwitch.SetValue(Grid.RowProperty, 0);

            _body.Children.Add(_deviceIpAddress);
            _deviceIpAddress.SetValue(Grid.RowProperty, 1);

            _body.Children.Add(_deviceType);
            _deviceType.SetValue(Grid.RowProperty, 2);

            _body.Children.Add(_output1);
            _output1.SetValue(Grid.RowProperty, 3);
            _body.Children.Add(_outToggle1);
            _outToggle1.SetValue(Grid.RowProperty, 3);
            _body.Children.Add(_output2);
            _output2.SetValue(Grid.RowProperty, 4);
            _body.Children.Add(_outToggle2);
            _outToggle2.SetValue(Grid.RowProperty, 4);
            _body.Children.Add(_output3);
            _output3.SetValue(Grid.RowProperty, 5);
            _body.Children.Add(_outToggle3);
            _outToggle3.SetValue(Grid.RowProperty, 5);
            _body.Children.Add(_output4);
            _output4.SetValue(Grid.RowProperty, 6);
            _body.Children.Add(_outToggle4);
            _outToggle4.SetValue(Grid.RowProperty, 6);
            _body.LongPressing += DeleteDevice;

            // When the device is unavailable, the card and every switch are disabled, and neither
            // the handlers nor the timer are turned on.
            if (!available)
            {
                IsEnabled = false;
                _masterSwitch.IsEnabled = false;
                _outToggle1.IsEnabled = false;
                _outToggle2.IsEnabled = false;
                _outToggle3.IsEnabled = false;
                _outToggle4.IsEnabled = false;
            }
        }

        /// <summary>
        /// Reattaches handlers, enables the controls and starts polling with SId as it stands.
        /// GenerateSId is the method that renews it.
        /// </summary>
        public void DeviceActive()
        {
            EnableToggleEvent();
            EnableMasterToggleEvent();
            IsEnabled = true;
            _masterSwitch.IsEnabled = true;
            _outToggle1.IsEnabled = true;
            _outToggle2.IsEnabled = true;
            _outToggle3.IsEnabled = true;
            _outToggle4.IsEnabled = true;
            _statusUpdateTimer.Enabled = true;
        }

        /// <summary>
        /// Stops polling and detaches the handlers, so the disabled switches send nothing. A poll
        /// already in progress can still update the switches when it finishes.
        /// </summary>
        public void DeviceInactive()
        {
            RemoveToggleEvent();
            RemoveMasterToggleEvent();
            IsEnabled = false;
            _masterSwitch.IsEnabled = false;
            _outToggle1.IsEnabled = false;
            _outToggle2.IsEnabled = false;
            _outToggle3.IsEnabled = false;
            _outToggle4.IsEnabled = false;
            _statusUpdateTimer.Enabled = false;
        }
    }
}
