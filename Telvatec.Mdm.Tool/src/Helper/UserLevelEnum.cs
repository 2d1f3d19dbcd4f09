/*
 * Lists three user levels, numbered 0, 64 and 128.
 */
namespace Telvatec.Mdm.Tool.Helper {
    
    
    public enum UserLevelEnum {
        User = 0,
        Expert = 64,
        Manufacturer = 128,
    }
}
