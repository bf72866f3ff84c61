namespace SelmeTor.Protocol
{
    public static class NT1Protocol
    {
        /// <summary>
        /// Requests go to the device port as broadcasts; replies come back to HOST_PORT, which the
        /// scanner binds.
        /// </summary>
        public const int DEVICE_PORT = 1901;
        public const int HOST_PORT = 1902;

        public const byte CMD_REQUEST = 0xFE;
        public const byte CMD_RESPONSE = 0xFD;

        public const byte SUB_READ = 0x00;
        public const byte SUB_WRITE = 0x01;
        public const byte SUB_REBOOT = 0x03;
        public const byte SUB_RESTORE = 0x08;
        public const byte SUB_DISCOVERY = 0x06;

        public static byte[] BuildDiscovery()
        {
            return System.Text.Encoding.ASCII.GetBytes("www.cdebyte.comwww.cdebyte.com");
        }

        /// <summary>
        /// Layout: command, subcommand, 6-byte MAC, then 0x00 and the page number at index 9. Write
        /// requests add a 4-byte checksum and the page data from offset 14.
        /// </summary>
        public static byte[] BuildReadRequest(byte[] mac, int page)
        {
            var data = new byte[10];
            data[0] = CMD_REQUEST;
            data[1] = SUB_READ;
            Array.Copy(mac, 0, data, 2, 6);
            data[8] = 0x00;
            data[9] = (byte)page;
            return data;
        }

        public static byte[] BuildRebootRequest(byte[] mac)
        {
            var data = new byte[10];
            data[0] = CMD_REQUEST;
            data[1] = SUB_REBOOT;
            Array.Copy(mac, 0, data, 2, 6);
            data[8] = 0x03;
            data[9] = 0x01;
            return data;
        }

        public static byte[] BuildRestoreRequest(byte[] mac)
        {
            var data = new byte[8];
            data[0] = CMD_REQUEST;
            data[1] = SUB_RESTORE;
            Array.Copy(mac, 0, data, 2, 6);
            return data;
        }

        public static bool IsRebootResponse(byte[] payload)
        {
            return payload.Length >= 8 && payload[0] == CMD_RESPONSE && payload[1] == SUB_REBOOT;
        }

        public static bool IsRestoreResponse(byte[] payload)
        {
            return payload.Length >= 8 && payload[0] == CMD_RESPONSE && payload[1] == SUB_RESTORE;
        }

        public static byte[] BuildWriteRequest(byte[] mac, int page, byte[] checksum, byte[] data)
        {
            int totalLen = 14 + data.Length;
            var result = new byte[totalLen];
            result[0] = CMD_REQUEST;
            result[1] = SUB_WRITE;
            Array.Copy(mac, 0, result, 2, 6);
            result[8] = 0x00;
            result[9] = (byte)page;
            Array.Copy(checksum, 0, result, 10, 4);
            Array.Copy(data, 0, result, 14, data.Length);
            return result;
        }

        /// <summary>
        /// CRC-16 with reflected polynomial 0xA001; the init value lets a computation continue from
        /// an earlier result.
        /// </summary>
        public static ushort Crc16Ibm(byte[] data, ushort init = 0)
        {
            ushort crc = init;
            foreach (byte b in data)
            {
                crc ^= b;
                for (int j = 0; j < 8; j++)
                    crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
            }
            return crc;
        }

        /// <summary>
        /// Adjusts the stored CRC without knowing what else it covers: XOR with the CRC of the old
        /// data and of the new data swaps the page's contribution. With init 0 this holds for
        /// equal-length buffers. Only the low two bytes change; bytes 2 and 3 are copied from the
        /// old checksum.
        /// </summary>
        public static byte[] ComputeNewChecksum(byte[] oldChecksum, byte[] oldData, byte[] newData)
        {
            ushort oldCrc = (ushort)(oldChecksum[0] | (oldChecksum[1] << 8));
            ushort oldDataCrc = Crc16Ibm(oldData, 0);
            ushort newDataCrc = Crc16Ibm(newData, 0);
            ushort result = (ushort)(oldCrc ^ oldDataCrc ^ newDataCrc);
            return new byte[] { (byte)(result & 0xFF), (byte)(result >> 8), oldChecksum.Length > 2 ? oldChecksum[2] : (byte)0, oldChecksum.Length > 3 ? oldChecksum[3] : (byte)0 };
        }

        public static bool IsDiscoveryResponse(byte[] payload)
        {
            return payload.Length >= 10 && payload[0] == CMD_RESPONSE && payload[1] == SUB_DISCOVERY;
        }

        public static bool IsReadResponse(byte[] payload)
        {
            return payload.Length >= 14 && payload[0] == CMD_RESPONSE && payload[1] == SUB_READ;
        }

        public static bool IsWriteAck(byte[] payload)
        {
            return payload.Length >= 12 && payload[0] == CMD_RESPONSE && payload[1] == SUB_WRITE;
        }

        public static byte[] ExtractMac(byte[] payload)
        {
            var mac = new byte[6];
            Array.Copy(payload, 2, mac, 0, 6);
            return mac;
        }

        public static string MacToString(byte[] mac) =>
            string.Join("-", mac.Select(b => b.ToString("X2")));

        /// <summary>
        /// Returns -1 for short packets, which callers treat as not matching any page.
        /// </summary>
        public static int ExtractPage(byte[] payload) => payload.Length > 9 ? payload[9] : -1;

        public static byte[] ExtractChecksum(byte[] payload)
        {
            var cks = new byte[4];
            if (payload.Length >= 14) Array.Copy(payload, 10, cks, 0, 4);
            return cks;
        }

        /// <summary>
        /// Page data follows the 14-byte header; a reply with no body gives an empty array.
        /// </summary>
        public static byte[] ExtractData(byte[] payload)
        {
            if (payload.Length <= 14) return Array.Empty<byte>();
            var data = new byte[payload.Length - 14];
            Array.Copy(payload, 14, data, 0, data.Length);
            return data;
        }

        public static bool IsWriteSuccess(byte[] payload) =>
            payload.Length > 10 && payload[10] == 0x00;

        public static bool MacEquals(byte[] a, byte[] b) =>
            a.Length == 6 && b.Length == 6 &&
            a[0] == b[0] && a[1] == b[1] && a[2] == b[2] &&
            a[3] == b[3] && a[4] == b[4] && a[5] == b[5];

        // Data sizes per page
        public static readonly int[] PageDataSize = { 406, 306, 260, 334, 388, 54 };
    }
}
