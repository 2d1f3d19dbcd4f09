namespace Telvatec.Mdm.Tool.DataModel {
    
    
    /// <summary>
    /// set automatic lamp switching in case of a limit breach
    /// </summary>
    public enum AutoResponseMode {
        
        /// <summary>
        /// off
        /// </summary>
        OFF = 0,
        
        /// <summary>
        /// only green lamp on
        /// </summary>
        GREEN = 1,
        
        /// <summary>
        /// only red lamp on
        /// </summary>
        RED = 2,
        
        /// <summary>
        /// red/green
        /// </summary>
        REDGREEN = 3,
        
        /// <summary>
        /// The service's own names for an output's auto response (AutoResponseMode of the output
        /// plug-ins), which it sends as "AutoResponse"; parsed and sent back under the same names.
        /// </summary>
        None = 4,
        
        Send = 5,
        
        OnlyResponse = 6,
    }
}
