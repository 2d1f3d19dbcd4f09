/*
 * Subclasses OutputModel with an UpdatedEventEX override whose empty body leaves every update
 * event without effect.
 */
using Telvatec.Mdm.Tool.ConfigService;

namespace Telvatec.Mdm.Tool.DataModel
{
    public class BabtecModel : OutputModel
    {
        string _portName;
        string _formatString;
        string _valueFormat;
        string _serialFormat;
        /// <summary>
        /// All setup is left to the OutputModel base constructor, which receives id and
        /// configClient unchanged.
        /// </summary>
        public BabtecModel(string id,MdmWcfConfigInterfaceClient configClient)
            : base(id, configClient)
        {

        }
        public override void UpdatedEventEX(string parameter, string[] value)
        {
        }
    }
}
