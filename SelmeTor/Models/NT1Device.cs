namespace SelmeTor.Models
{
    public class NT1Device
    {
        public string DeviceModel { get; set; } = string.Empty;
        public string LocalIP { get; set; } = string.Empty;
        public string FirmwareVersion { get; set; } = string.Empty;
        public string MacAddress { get; set; } = string.Empty;
        public byte[] MacBytes { get; set; } = new byte[6];
        public string SerialNumber { get; set; } = string.Empty;

        /// <summary>
        /// Indexed by page 0..5. Entries stay null until that page's read reply arrives.
        /// </summary>
        public byte[][] PageData { get; set; } = new byte[6][];
        public byte[][] PageChecksum { get; set; } = new byte[6][];
        public byte[][] OriginalPageData { get; set; } = new byte[6][];

        /// <summary>
        /// Only page 0 counts, since it holds the network and serial settings.
        /// </summary>
        public bool IsParametersLoaded => PageData[0] != null && PageData[0].Length > 0;

        public string DisplayName => $"{DeviceModel}  {LocalIP}  {FirmwareVersion}  {MacAddress}";
    }
}
