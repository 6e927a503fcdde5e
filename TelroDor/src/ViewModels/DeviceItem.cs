/*
 * Pairs a display name with a Plugin.BLE IDevice handle; the constructor sets both, and both stay
 * publicly writable afterwards.
 */
using TelroDor.Extensions;
using Xamarin.Forms;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Device = Xamarin.Forms.Device;
using Acr.UserDialogs;

namespace TelroDor.ViewModels
{
    public class DeviceItem
    {
        public string Name { get; set; }
        public IDevice Device;
        public DeviceItem(string name, IDevice device)
        {
            Name = name;
            Device = device;
        }
    }
}
