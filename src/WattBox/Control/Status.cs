/*
 * Maps the device's XML replies onto plain objects and turns a reply string into one of them.
 * Status holds the fields of the full info reply, Request the two fields read back after an outlet
 * command, and Xml.Parse deserializes any reply into whichever type is asked for. Both classes
 * bind to a root element named "request", so the element names, not the class names, decide which
 * XML fits. The per-outlet values (outlet_name, outlet_status, outlet_method) arrive as single
 * comma-separated strings, and the transport's handlers split them into per-outlet state.
 */
using System.IO;
using System.Xml.Serialization;

namespace SOLNOTEC.Device
{
    #region Status
    [XmlRoot(ElementName = "request")]
    public class Status
    {
        [XmlElement(ElementName = "host_name")]
        public string HostName { get; set; }
        [XmlElement(ElementName = "hardware_version")]
        public string HardwareVersion { get; set; }
        /// <summary>
        /// Typed as a number, so a serial_number element whose text is not numeric makes the whole
        /// Status deserialization throw.
        /// </summary>
        [XmlElement(ElementName = "serial_number")]
        public double SerialNumber { get; set; }
        [XmlElement(ElementName = "site_ip")]
        public string SiteIp { get; set; }
        [XmlElement(ElementName = "connect_status")]
        public string ConnectStatus { get; set; }
        [XmlElement(ElementName = "site_lost")]
        public string SiteLost { get; set; }
        [XmlElement(ElementName = "auto_reboot")]
        public int AutoReboot { get; set; }
        /// <summary>
        /// All outlet names in one string, for example "{TV},{Amp}", which handleOutletNames splits
        /// on commas and strips of braces.
        /// </summary>
        [XmlElement(ElementName = "outlet_name")]
        public string OutletName { get; set; }
        /// <summary>
        /// One code per outlet, comma-separated; handleOutletPowered treats only "1" as powered and
        /// "3" as locked.
        /// </summary>
        [XmlElement(ElementName = "outlet_status")]
        public string OutletStatus { get; set; }
        /// <summary>
        /// Codes "0", "1" and "2" become disabled, enabled and reset in handleOutletMode; any other
        /// code leaves that outlet's mode unchanged.
        /// </summary>
        [XmlElement(ElementName = "outlet_method")]
        public string OutletMethod { get; set; }
        [XmlElement(ElementName = "led_status")]
        public string LedStatus { get; set; }
        [XmlElement(ElementName = "safe_voltage_status")]
        public int SafeVoltageStatus { get; set; }
        [XmlElement(ElementName = "voltage_value")]
        public int VoltageValue { get; set; }
        [XmlElement(ElementName = "current_value")]
        public int CurrentValue { get; set; }
        [XmlElement(ElementName = "power_value")]
        public int PowerValue { get; set; }
        [XmlElement(ElementName = "cloud_status")]
        public int CloudStatus { get; set; }
        [XmlElement(ElementName = "hasUPS")]
        public int HasUPS { get; set; }
        [XmlElement(ElementName = "audible_alarm")]
        public int AudibleAlarm { get; set; }
        [XmlElement(ElementName = "est_run_time")]
        public int EstRunTime { get; set; }
        [XmlElement(ElementName = "battery_test")]
        public int BatteryTest { get; set; }
        [XmlElement(ElementName = "battery_health")]
        public int BatteryHealth { get; set; }
        [XmlElement(ElementName = "battery_charge")]
        public int BatteryCharge { get; set; }
        [XmlElement(ElementName = "battery_load")]
        public int BatteryLoad { get; set; }
        [XmlElement(ElementName = "power_lost")]
        public int PowerLost { get; set; }
        [XmlElement(ElementName = "mute")]
        public int Mute { get; set; }
    }
    #endregion

    #region Request
    /// <summary>
    /// Parsed from the control.cgi reply only to check that the reply deserializes; its values are
    /// not read.
    /// </summary>
    [XmlRoot(ElementName = "request")]
    public class Request
    {
        [XmlElement(ElementName = "outlet_status")]
        public string OutletStatus { get; set; }
        [XmlElement(ElementName = "auto_reboot")]
        public int AutoReboot { get; set; }
    }
    #endregion

    #region Xml

    public static class Xml
    {
        /// <summary>
        /// Builds a new serializer on each call; a wrong root element or a value that does not fit
        /// its property type throws InvalidOperationException, which the callers catch.
        /// </summary>
        public static T Parse<T>(string xml)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(T));
            using (TextReader reader = new StringReader(xml))
            {
                return (T)serializer.Deserialize(reader);
            }
        }
    }
    #endregion
}
