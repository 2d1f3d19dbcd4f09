/*
 * Output model that only forwards its id and config client to the OutputModel constructor.
 */
using Telvatec.Mdm.Tool.ConfigService;

namespace Telvatec.Mdm.Tool.DataModel
{
    public class ZalveLinModel : OutputModel
    {
        public ZalveLinModel(string id, MdmWcfConfigInterfaceClient configClient) : base(id, configClient)
        {
        }
    }
}
