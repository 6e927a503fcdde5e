// Replacement for the Plugin.BLE package (not served here): the contracts of radio, adapter, device,
// service and characteristic that the app programs against.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Plugin.BLE.Abstractions.EventArgs;

namespace Plugin.BLE.Abstractions.Contracts
{
    public interface IBluetoothLE
    {
        bool IsOn { get; }
        IAdapter Adapter { get; }
        event EventHandler<BluetoothStateChangedArgs> StateChanged;
    }

    public interface IAdapter
    {
        bool IsScanning { get; }
        IReadOnlyList<IDevice> ConnectedDevices { get; }
        event EventHandler<DeviceEventArgs> DeviceDiscovered;
        event EventHandler<DeviceEventArgs> DeviceDisconnected;
        event EventHandler<DeviceErrorEventArgs> DeviceConnectionLost;
        Task StartScanningForDevicesAsync();
        Task StopScanningForDevicesAsync();
        Task ConnectToDeviceAsync(IDevice device);
        Task DisconnectDeviceAsync(IDevice device);
    }

    public interface IDevice
    {
        Guid Id { get; }
        string Name { get; }
        /// <summary>
        /// The service with this UUID, or null when the device has none.
        /// </summary>
        Task<IService> GetServiceAsync(Guid id);
    }

    public interface IService
    {
        /// <summary>
        /// The characteristic with this UUID, or null when the service has none.
        /// </summary>
        Task<ICharacteristic> GetCharacteristicAsync(Guid id);
    }

    public interface ICharacteristic
    {
        byte[] Value { get; }
        event EventHandler<CharacteristicUpdatedEventArgs> ValueUpdated;
        Task StartUpdatesAsync();
        Task<bool> WriteAsync(byte[] data);
    }
}
