namespace Telvatec.Mdm.Tool.ViewModels
{
    /// <summary>
    /// The licence view's model. Only named as the type of LicenseEventArgs.LicenseVM; nothing
    /// raises that event yet.
    /// </summary>
    public class LicenseViewModel : ViewModelBase
    {
    }
}
