/*
 * Carries one measurement from Database's OnNewMeasure to NewMeasureData handlers: the raw measure
 * string, the device serial number and the plugin id, stored as InputId.
 */
using System;

namespace Telvatec.Mdm.Tool.DataModel
{
    public class EventMeasureData : EventArgs
    {
        public String MeasureData { get; private set; }

        public String Serialnumber { get; private set; }

        public String InputId { get; private set; }

        public EventMeasureData(String measureData, String serialnumber, String inputId)
        {
            MeasureData = measureData;
            Serialnumber = serialnumber;
            InputId = inputId;
        }
    }
}
