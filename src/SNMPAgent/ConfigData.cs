/*
 * Holds settings as plain read-write properties with no validation or defaults, so unset strings
 * and arrays stay null and numbers stay zero.
 */
namespace SNMPAgent
{
    public class ConfigData
    { 
        public string PassHash { get; set; }
        public string AppServerDomain { get; set; }
        public string LicenseServerDomain { get; set; }
        public string HttpServerDomain { get; set; }
        public string SMTPServer { get; set; }
        public string SMTPLogin { get; set; }
        public string SMTPPassword { get; set; }
        public string DBLocation { get; set; }
        public string LicenseKey { get; set; }
        public int WebAppPort { get; set; }
        public string WebLocation { get; set; }
        public string[] SystemParams { get; set; }
        public string[] SystemGroups { get; set; }
        /// <summary>
        /// As a float, UploadHours can hold fractional hours such as 0.5.
        /// </summary>
        public float UploadHours { get; set; }
    }
}
