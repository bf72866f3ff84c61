namespace SelmeTor.Models
{
    public enum NetworkMode
    {
        TcpClient,
        TcpServer,
        UdpClient,
        UdpServer,
        HttpClient,
        MqttClient,
    }

    public class NT1Parameters
    {
        public bool DhcpEnabled { get; set; } = false;
        public string LocalIP { get; set; } = "192.168.3.7";
        public string Gateway { get; set; } = "192.168.3.1";
        public string SubnetMask { get; set; } = "255.255.255.0";
        public string Dns { get; set; } = "8.8.8.8";
        public string RemoteIP { get; set; } = "192.168.3.3";
        public int LocalPort { get; set; } = 8887;
        public int RemotePort { get; set; } = 8888;
        public NetworkMode Mode { get; set; } = NetworkMode.TcpServer;
        public int WebServerPort { get; set; } = 80;
        public string Username { get; set; } = "admin";
        public string Password { get; set; } = "admin";
        public int BaudRate { get; set; } = 115200;
        public int DataBits { get; set; } = 8;
        public int StopBits { get; set; } = 1;
        public int Parity { get; set; } = 0;
        public int FlowControl { get; set; } = 0;
        public string DeviceModel { get; set; } = string.Empty;
        public string FirmwareVersion { get; set; } = string.Empty;
        public string SerialNumber { get; set; } = string.Empty;

        // ==================== Page 0 Parsing ====================
        public static NT1Parameters FromPage0(byte[] data)
        {
            var p = new NT1Parameters();
            if (data == null || data.Length < 406) return p;

            p.DataBits = data[2];
            p.StopBits = data[3];
            p.Parity = data[4];
            p.FlowControl = data[5];
            p.BaudRate = BitConverter.ToInt32(data, 10);

            p.LocalIP = $"{data[14]}.{data[15]}.{data[16]}.{data[17]}";
            p.Gateway = $"{data[18]}.{data[19]}.{data[20]}.{data[21]}";
            p.SubnetMask = $"{data[22]}.{data[23]}.{data[24]}.{data[25]}";
            p.Dns = $"{data[26]}.{data[27]}.{data[28]}.{data[29]}";
            p.RemoteIP = System.Text.Encoding.ASCII.GetString(data, 30, 32).TrimEnd('\0');
            p.RemotePort = BitConverter.ToUInt16(data, 162);
            p.LocalPort = BitConverter.ToUInt16(data, 166);
            p.Mode = DeviceByteToMode(data[159]);
            p.WebServerPort = BitConverter.ToUInt16(data, 384);
            // The device stores 0x00 for DHCP on and 0x01 for off, the reverse of a flag.
            p.DhcpEnabled = data[386] == 0x00;

            p.Username = System.Text.Encoding.ASCII.GetString(data, 387, 10).TrimEnd('\0');
            p.Password = System.Text.Encoding.ASCII.GetString(data, 398, 8).TrimEnd('\0');

            return p;
        }

        // ==================== Page 0 Building ====================
        public void ToPage0(byte[] data)
        {
            if (data == null || data.Length < 406) return;

            data[2] = (byte)DataBits;
            data[3] = (byte)StopBits;
            data[4] = (byte)Parity;
            data[5] = (byte)FlowControl;

            byte[] baudBytes = BitConverter.GetBytes(BaudRate);
            Array.Copy(baudBytes, 0, data, 10, 4);

            ParseIp(LocalIP, data, 14);
            ParseIp(Gateway, data, 18);
            ParseIp(SubnetMask, data, 22);
            ParseIp(Dns, data, 26);

            byte[] remoteIpBuf = new byte[32];
            byte[] remoteIpBytes = System.Text.Encoding.ASCII.GetBytes(RemoteIP);
            // Copies at most 31 bytes, so the 32-byte field always ends in a zero byte.
            Array.Copy(remoteIpBytes, remoteIpBuf, Math.Min(remoteIpBytes.Length, 31));
            Array.Copy(remoteIpBuf, 0, data, 30, 32);

            data[158] = 0x00;
            data[159] = ModeToDeviceByte(Mode);

            // Ports are cast to ushort, so values above 65535 wrap; 70000 is stored as 4464.
            byte[] remotePortBytes = BitConverter.GetBytes((ushort)RemotePort);
            data[162] = remotePortBytes[0]; data[163] = remotePortBytes[1];

            byte[] localPortBytes = BitConverter.GetBytes((ushort)LocalPort);
            data[166] = localPortBytes[0]; data[167] = localPortBytes[1];

            byte[] webPortBytes = BitConverter.GetBytes((ushort)WebServerPort);
            data[384] = webPortBytes[0]; data[385] = webPortBytes[1];

            data[386] = DhcpEnabled ? (byte)0x00 : (byte)0x01;

            WriteAscii(Username, data, 387, 10);
            data[397] = 0x00;
            WriteAscii(Password, data, 398, 8);
        }

        // ==================== Page 5 Parsing ====================
        public static (string model, string ver, string serial) FromPage5(byte[] data)
        {
            if (data == null || data.Length < 50) return (string.Empty, string.Empty, string.Empty);
            string model = System.Text.Encoding.ASCII.GetString(data, 0, 8).TrimEnd('\0');
            string ver = System.Text.Encoding.ASCII.GetString(data, 12, 10).TrimEnd('\0');
            string serial = System.Text.Encoding.ASCII.GetString(data, 29, 16).TrimEnd('\0');
            return (model, ver, serial);
        }

        // ==================== Helpers ====================
        private static void ParseIp(string ip, byte[] buf, int offset)
        {
            var parts = ip.Split('.');
            for (int i = 0; i < 4 && i < parts.Length; i++)
                buf[offset + i] = byte.TryParse(parts[i], out byte b) ? b : (byte)0;
        }

        /// <summary>
        /// Clears the whole field and copies at most maxLen-1 bytes, so a zero terminator is always
        /// left; an 8-byte password field holds 7 characters.
        /// </summary>
        private static void WriteAscii(string s, byte[] buf, int offset, int maxLen)
        {
            var bytes = System.Text.Encoding.ASCII.GetBytes(s);
            Array.Clear(buf, offset, maxLen);
            Array.Copy(bytes, 0, buf, offset, Math.Min(bytes.Length, maxLen - 1));
        }

        /// <summary>
        /// Any value outside the list maps to 0x01, and unknown device bytes read back as
        /// TcpServer, the default mode.
        /// </summary>
        private static byte ModeToDeviceByte(NetworkMode m) => m switch
        {
            NetworkMode.TcpClient => 0x00,
            NetworkMode.TcpServer => 0x01,
            NetworkMode.UdpClient => 0x02,
            NetworkMode.UdpServer => 0x03,
            NetworkMode.HttpClient => 0x04,
            NetworkMode.MqttClient => 0x05,
            _ => 0x01
        };

        private static NetworkMode DeviceByteToMode(byte b) => b switch
        {
            0x00 => NetworkMode.TcpClient,
            0x01 => NetworkMode.TcpServer,
            0x02 => NetworkMode.UdpClient,
            0x03 => NetworkMode.UdpServer,
            0x04 => NetworkMode.HttpClient,
            0x05 => NetworkMode.MqttClient,
            _ => NetworkMode.TcpServer,
        };
    }
}
