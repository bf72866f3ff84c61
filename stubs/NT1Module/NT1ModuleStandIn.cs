// Stand-in for NT1 Ethernet modules, devices that are not rebuilt here.
// One UDP socket on 127.0.0.1:1901 answers for one or more modules, each with its own MAC, serial
// number and Local IP: discovery, page reads and writes, reboot and restore to the factory pages.
// Start: NT1Module.exe [COUNT]
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace NT1Module;

public class NT1ModuleStandIn : IDisposable
{
    public const int Port = 1901;
    /// <summary>This stand-in's own constant, XORed into each page's CRC to make its checksum.</summary>
    const ushort ChecksumKey = 0x5A3C;
    static readonly int[] PageSizes = { 406, 306, 260, 334, 388, 54 };

    class Module
    {
        public byte[] Mac = new byte[6];
        public byte[][] Factory = new byte[6][];
        public byte[][] Pages = new byte[6][];
    }

    readonly List<Module> _modules = new();
    readonly UdpClient _udp;

    public NT1ModuleStandIn(int count, int port = Port)
    {
        for (int i = 1; i <= count; i++)
        {
            var m = new Module { Mac = new byte[] { 0x02, 0x4E, 0x54, 0x31, 0x00, (byte)i } };
            for (int p = 0; p < 6; p++) m.Factory[p] = new byte[PageSizes[p]];
            FactoryPage0(m.Factory[0], $"192.168.3.{6 + i}");
            Ascii(m.Factory[5], 0, "NT1");
            Ascii(m.Factory[5], 12, "V1.0");
            Ascii(m.Factory[5], 29, $"NT1SN{i:D6}");
            m.Pages = m.Factory.Select(p => (byte[])p.Clone()).ToArray();
            _modules.Add(m);
        }
        _udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
        new Thread(Run) { IsBackground = true }.Start();
    }

    public static void Main(string[] args)
    {
        int count = args.Length > 0 ? int.Parse(args[0]) : 1;
        using var stub = new NT1ModuleStandIn(count);
        Console.WriteLine($"NT1 module stand-in: {count} module(s) on 127.0.0.1:{Port}");
        Thread.Sleep(Timeout.Infinite);
    }

    /// <summary>Factory page 0: 115200 8N1, static IP, TCP server on 8887, web on 80, admin/admin.</summary>
    static void FactoryPage0(byte[] d, string localIp)
    {
        d[2] = 8; d[3] = 1;
        BitConverter.GetBytes(115200).CopyTo(d, 10);
        IPAddress.Parse(localIp).GetAddressBytes().CopyTo(d, 14);
        new byte[] { 192, 168, 3, 1 }.CopyTo(d, 18);
        new byte[] { 255, 255, 255, 0 }.CopyTo(d, 22);
        new byte[] { 8, 8, 8, 8 }.CopyTo(d, 26);
        Ascii(d, 30, "192.168.3.3");
        d[159] = 0x01;
        BitConverter.GetBytes((ushort)8888).CopyTo(d, 162);
        BitConverter.GetBytes((ushort)8887).CopyTo(d, 166);
        BitConverter.GetBytes((ushort)80).CopyTo(d, 384);
        d[386] = 0x01;
        Ascii(d, 387, "admin");
        Ascii(d, 398, "admin");
    }

    static void Ascii(byte[] d, int offset, string s) => Encoding.ASCII.GetBytes(s).CopyTo(d, offset);

    static ushort Crc16(byte[] data)
    {
        ushort crc = 0;
        foreach (byte b in data)
        {
            crc ^= b;
            for (int j = 0; j < 8; j++)
                crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
        }
        return crc;
    }

    static byte[] Checksum(byte[] data, int page)
    {
        ushort c = (ushort)(Crc16(data) ^ ChecksumKey);
        return new byte[] { (byte)c, (byte)(c >> 8), 0x00, (byte)page };
    }

    void Run()
    {
        while (true)
        {
            var from = new IPEndPoint(IPAddress.Any, 0);
            byte[] req;
            try { req = _udp.Receive(ref from); }
            catch (SocketException) { continue; }
            catch (ObjectDisposedException) { return; }
            try { Handle(req, from); }
            catch (Exception ex) { Console.WriteLine("bad request: " + ex.Message); }
        }
    }

    void Send(byte[] reply, IPEndPoint to) => _udp.Send(reply, reply.Length, to);

    static byte[] Head(byte sub, byte[] mac, int length)
    {
        var r = new byte[length];
        r[0] = 0xFD; r[1] = sub;
        mac.CopyTo(r, 2);
        return r;
    }

    void Handle(byte[] req, IPEndPoint from)
    {
        // Anything that is not an FE command is taken as the discovery probe.
        if (req.Length < 8 || req[0] != 0xFE)
        {
            Console.WriteLine($"discovery from {from}");
            foreach (var m in _modules) Send(Head(0x06, m.Mac, 10), from);
            return;
        }
        var module = _modules.FirstOrDefault(m => m.Mac.SequenceEqual(req.Skip(2).Take(6)));
        if (module == null) return;
        string mac = BitConverter.ToString(module.Mac);
        switch (req[1])
        {
            case 0x00:
            {
                int page = req[9];
                var r = Head(0x00, module.Mac, 14 + PageSizes[page]);
                r[9] = (byte)page;
                Checksum(module.Pages[page], page).CopyTo(r, 10);
                module.Pages[page].CopyTo(r, 14);
                Console.WriteLine($"{mac} read page {page}");
                Send(r, from);
                break;
            }
            case 0x01:
            {
                int page = req[9];
                byte[] data = req.Skip(14).ToArray();
                ushort sent = (ushort)(req[10] | req[11] << 8);
                bool fits = data.Length == PageSizes[page] && sent == (ushort)(Crc16(data) ^ ChecksumKey);
                if (fits) module.Pages[page] = data;
                var r = Head(0x01, module.Mac, 12);
                r[9] = (byte)page;
                r[10] = fits ? (byte)0x00 : (byte)0x01;
                Console.WriteLine($"{mac} write page {page}: {(fits ? "stored" : "checksum does not fit")}");
                Send(r, from);
                break;
            }
            case 0x03:
                Console.WriteLine($"{mac} reboot");
                Send(Head(0x03, module.Mac, 10), from);
                break;
            case 0x08:
                module.Pages = module.Factory.Select(p => (byte[])p.Clone()).ToArray();
                Console.WriteLine($"{mac} factory restore");
                Send(Head(0x08, module.Mac, 10), from);
                break;
        }
    }

    public void Dispose() => _udp.Close();
}
