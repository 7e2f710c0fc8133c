namespace Dalie64.DcaApp.Templates
{
    /// <summary>
    /// Run mode of a live template (2 bits, bits 6-7 of byte 9 of each template command record)
    /// </summary>
    public enum TplMode : byte
    {
        /// <summary>
        /// The commands are not carried out
        /// </summary>
        Disabled = 0,
        /// <summary>
        /// The commands are carried out at their time of day
        /// </summary>
        Enabled = 1,
        /// <summary>
        /// The commands are carried out only while the template is switched on over the bus
        /// </summary>
        BusControlled = 2
    }
}
