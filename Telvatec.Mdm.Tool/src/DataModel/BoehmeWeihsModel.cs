/*
 * Subclasses OutputModel: the constructor only hands id and configClient to the base, and the
 * UpdatedEventEX override does nothing.
 */
using Telvatec.Mdm.Tool.ConfigService;

namespace Telvatec.Mdm.Tool.DataModel
{
    public class BoehmeWeihsModel : OutputModel
    {
        public BoehmeWeihsModel(string id,MdmWcfConfigInterfaceClient configClient)
            : base(id, configClient)
        {
        }
        public override void UpdatedEventEX(string parameter, string[] value)
        {
        }
    }
}
