// Replacement for the Plugin.BLE package (not served here): the entry point the app asks for the radio.
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.StandIn;

namespace Plugin.BLE
{
    public static class CrossBluetoothLE
    {
        /// <summary>
        /// The stand-in radio (one instance for the whole process).
        /// </summary>
        public static IBluetoothLE Current
        {
            get { return StandInRadio.Radio; }
        }
    }
}
