/*
 * Output model that forwards its id and config client to OutputModel and overrides UpdatedEventEX
 * with an empty body.
 */
using Telvatec.Mdm.Tool.ConfigService;

namespace Telvatec.Mdm.Tool.DataModel
{
    public class SyncosModel : OutputModel
    {
        public SyncosModel(string id, MdmWcfConfigInterfaceClient configClient) : base(id, configClient)
        {
        }

        public override void UpdatedEventEX(string parameter, string[] value)
        {
        }
    }
}
