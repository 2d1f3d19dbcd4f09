namespace Telvatec.Mdm.Tool.DataModels
{
    /// <summary>
    /// Protection state of one function, stored in the user settings as a list (XML, so public
    /// get/set properties and a parameterless constructor).
    /// </summary>
    public class ProtectionInfo
    {
        public string InternalName { get; set; }
        public string VisibleName { get; set; }
        public bool ProtectionState { get; set; }
        public bool DefaultProtectionState { get; set; }
        public bool CanChanged { get; set; }
    }
}
