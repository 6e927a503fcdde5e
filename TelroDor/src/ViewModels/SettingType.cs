namespace TelroDor.ViewModels
{
    /// <summary>
    /// Which mode switch of the after-sale settings page was toggled.
    /// </summary>
    public enum SettingType
    {
        Module,
        Power,
        Enable
    }
}
