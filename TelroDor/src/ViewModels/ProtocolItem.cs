/*
 * Carries one message pair, para and value, read by AlarmViewModel's subscription.
 */
namespace TelroDor.ViewModels
{
    internal class ProtocolItem
    {
        public string para;
        public string value;
        public ProtocolItem(string para, string value)
        {
            this.para = para;
            this.value = value;
        }
    }
}
