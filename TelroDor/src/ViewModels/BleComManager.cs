using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TelroDor.Extensions;
using Xamarin.Forms;

namespace TelroDor.ViewModels
{
    /// <summary>
    /// The link to the laser: scanning, connecting, and the serial-over-BLE exchange of command
    /// lines and answer lines.
    /// </summary>
    public class BleComManager
    {
        /// <summary>
        /// The serial service and its one characteristic, written to and notifying.
        /// </summary>
        private static readonly Guid SerialServiceId = Guid.Parse("0000ffe0-0000-1000-8000-00805f9b34fb");
        private static readonly Guid SerialCharacteristicId = Guid.Parse("0000ffe1-0000-1000-8000-00805f9b34fb");
        private static readonly TimeSpan AnswerTimeout = TimeSpan.FromSeconds(1);

        private readonly IAdapter adapter;
        private ICharacteristic characteristic;
        private readonly object sendLock = new object();
        private readonly ManualResetEventSlim answered = new ManualResetEventSlim(false);
        private readonly StringBuilder received = new StringBuilder();
        private string currentPara;

        /// <summary>
        /// The devices found while scanning, each once.
        /// </summary>
        public ObservableCollection<DeviceItem> Devices { get; } = new ObservableCollection<DeviceItem>();

        public bool IsStateOn { get; set; }

        /// <summary>
        /// Set by DeviceInfoViewModel once the laser has identified itself.
        /// </summary>
        public bool isLaserConected;

        public BleComManager(IAdapter adapter)
        {
            this.adapter = adapter;
            adapter.DeviceDiscovered += OnDeviceDiscovered;
            adapter.DeviceDisconnected += (s, e) => OnLinkClosed();
            adapter.DeviceConnectionLost += (s, e) => OnLinkClosed();
        }

        private void OnDeviceDiscovered(object sender, DeviceEventArgs e)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                if (!Devices.Any(item => item.Device.Id == e.Device.Id))
                {
                    Devices.Add(new DeviceItem(string.IsNullOrEmpty(e.Device.Name) ? e.Device.Id.ToString() : e.Device.Name, e.Device));
                }
            });
        }

        /// <summary>
        /// Scans when Bluetooth is on and no scan is running; clearList forgets the devices found
        /// before.
        /// </summary>
        public async void TryStartScanning(bool clearList)
        {
            if (!IsStateOn || adapter.IsScanning)
                return;
            if (clearList)
                Devices.Clear();
            try
            {
                await adapter.StartScanningForDevicesAsync();
            }
            catch (Exception ex)
            {
                App.gUserDialogs.ErrorToast("Error", ex.Message, TimeSpan.FromSeconds(2));
            }
        }

        public async void StopScanCommand()
        {
            if (adapter.IsScanning)
                await adapter.StopScanningForDevicesAsync();
        }

        /// <summary>
        /// Connects, subscribes to the serial characteristic and sends RBWT; true once the answer
        /// made the laser connected. Anything else is disconnected again.
        /// </summary>
        public async Task<bool> ConnectADevice(IDevice device)
        {
            try
            {
                await adapter.ConnectToDeviceAsync(device);
                var service = await device.GetServiceAsync(SerialServiceId);
                var serial = service == null ? null : await service.GetCharacteristicAsync(SerialCharacteristicId);
                if (serial != null)
                {
                    lock (received)
                    {
                        received.Clear();
                    }
                    characteristic = serial;
                    serial.ValueUpdated += OnValueUpdated;
                    await serial.StartUpdatesAsync();
                    await Task.Run(() => SendMessage("RBWT"));
                }
            }
            catch (Exception ex)
            {
                App.gUserDialogs.ErrorToast("Connection failed", ex.Message, TimeSpan.FromSeconds(2));
                return false;
            }

            if (!isLaserConected)
            {
                App.gUserDialogs.ErrorToast("Connection failed", device.Name + " is not a laser", TimeSpan.FromSeconds(2));
                await adapter.DisconnectDeviceAsync(device);
                return false;
            }
            return true;
        }

        public async void DisConnectDevices()
        {
            foreach (var device in adapter.ConnectedDevices.ToList())
            {
                await adapter.DisconnectDeviceAsync(device);
            }
        }

        private void OnLinkClosed()
        {
            var serial = characteristic;
            characteristic = null;
            if (serial != null)
                serial.ValueUpdated -= OnValueUpdated;
            answered.Set();
            MessagingCenter.Send(this, "LaserStatus", false);
        }

        /// <summary>
        /// Sends one command and waits for its first answer line; each answer line is published
        /// as "UsefulInfo" with the command as para.
        /// </summary>
        public void SendMessage(string cmd)
        {
            Send(cmd.Trim(), cmd.Trim(), false);
        }

        /// <summary>
        /// As SendMessage, with para cmd + " " + tag; no answer publishes an empty value.
        /// </summary>
        public void SendFreeCmd(string cmd, string tag)
        {
            Send(cmd.Trim(), cmd.Trim() + " " + tag, true);
        }

        private void Send(string cmd, string para, bool publishEmpty)
        {
            lock (sendLock)
            {
                var serial = characteristic;
                bool gotAnswer = false;
                if (serial != null)
                {
                    currentPara = para;
                    answered.Reset();
                    try
                    {
                        serial.WriteAsync(Encoding.ASCII.GetBytes(cmd + "\r\n")).Wait(AnswerTimeout);
                        gotAnswer = answered.Wait(AnswerTimeout) && characteristic != null;
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Trace.WriteLine(cmd + ":" + ex.Message);
                    }
                }
                if (!gotAnswer && publishEmpty)
                {
                    MessagingCenter.Send(this, "UsefulInfo", new ProtocolItem(para, ""));
                }
            }
        }

        /// <summary>
        /// Notifications may cut a line anywhere: pieces are joined until CR LF ends a line.
        /// </summary>
        private void OnValueUpdated(object sender, CharacteristicUpdatedEventArgs e)
        {
            string[] lines;
            lock (received)
            {
                received.Append(Encoding.ASCII.GetString(e.Characteristic.Value));
                string text = received.ToString();
                int end = text.LastIndexOf("\r\n", StringComparison.Ordinal);
                if (end < 0)
                    return;
                lines = text.Substring(0, end).Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                received.Remove(0, end + 2);
            }
            foreach (var line in lines)
            {
                MessagingCenter.Send(this, "UsefulInfo", new ProtocolItem(currentPara, line));
                answered.Set();
            }
        }
    }
}
