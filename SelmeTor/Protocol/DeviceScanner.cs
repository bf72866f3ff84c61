using System.Net;
using System.Net.Sockets;
using SelmeTor.Models;

namespace SelmeTor.Protocol
{
    public class DeviceScanner : IDisposable
    {
        private UdpClient? _udp;
        private IPAddress _bindAddress = IPAddress.Any;
        private readonly Dictionary<string, NT1Device> _devices = new();

        private const int DISCOVERY_TIMEOUT_MS = 600;
        private const int DISCOVERY_EARLY_EXIT_MS = 200;
        private const int PAGE_READ_TIMEOUT_MS = 500;
        private const int WRITE_ACK_TIMEOUT_MS = 1000;
        private const int PAGE_SEND_INTERVAL_MS = 5;

        /// <summary>
        /// Where every request goes: App.config's DeviceAddress, the broadcast address by default.
        /// </summary>
        private static readonly IPAddress _deviceAddress =
            IPAddress.Parse(System.Configuration.ConfigurationManager.AppSettings["DeviceAddress"] ?? "255.255.255.255");

        public event Action<NT1Device>? DeviceFound;
        public event Action<NT1Device>? ParametersLoaded;
        public event Action<string>? LogMessage;
        public event Action<int, int>? WriteProgress;

        /// <summary>
        /// Closes any previous socket first, because every socket binds host port 1902 and a second
        /// bind would fail while the old one is open. It binds the PC address of the last search.
        /// </summary>
        private UdpClient CreateUdp(int receiveTimeoutMs = 100)
        {
            _udp?.Close();
            _udp = new UdpClient(new IPEndPoint(_bindAddress, NT1Protocol.HOST_PORT));
            _udp.EnableBroadcast = true;
            _udp.Client.ReceiveTimeout = receiveTimeoutMs;
            return _udp;
        }

        /// <summary>
        /// Broadcasts one discovery packet, then collects replies until 600 ms pass or 200 ms pass
        /// with no new reply after the first one; afterwards reads the parameters of each device in
        /// turn.
        /// </summary>
        public async Task SearchAsync(string bindIp = "0.0.0.0")
        {
            _devices.Clear();
            _bindAddress = IPAddress.Parse(bindIp);
            var udp = CreateUdp(50);

            Log("Searching... (PC: " + bindIp + ")");

            var target = new IPEndPoint(_deviceAddress, NT1Protocol.DEVICE_PORT);
            byte[] disc = NT1Protocol.BuildDiscovery();
            await udp.SendAsync(disc, disc.Length, target);

            // Duplicate replies from the same MAC are ignored but still refresh lastFound, so a
            // chatty device keeps the window open up to the full timeout.
            var discDeadline = DateTime.Now.AddMilliseconds(DISCOVERY_TIMEOUT_MS);
            var lastFound = DateTime.MinValue;
            while (DateTime.Now < discDeadline)
            {
                var payload = QuickReceive();
                if (payload != null && NT1Protocol.IsDiscoveryResponse(payload))
                {
                    byte[] mac = NT1Protocol.ExtractMac(payload);
                    string macStr = NT1Protocol.MacToString(mac);
                    if (!_devices.ContainsKey(macStr))
                    {
                        var dev = new NT1Device { MacBytes = mac, MacAddress = macStr };
                        _devices[macStr] = dev;
                        Log($"Device found: {macStr}");
                        DeviceFound?.Invoke(dev);
                    }
                    lastFound = DateTime.Now;
                }

                if (lastFound != DateTime.MinValue &&
                    (DateTime.Now - lastFound).TotalMilliseconds >= DISCOVERY_EARLY_EXIT_MS)
                    break;
            }

            if (_devices.Count == 0) { Log("No devices found."); return; }

            Log($"{_devices.Count} device(s) found. Reading parameters...");
            foreach (var dev in _devices.Values)
                await ReadParametersAsync(dev);
        }

        /// <summary>
        /// Sends all six page reads at once and then collects the replies in any order, keeping
        /// only the first reply per page from this MAC. Pages that never arrive stay null and are
        /// skipped below.
        /// </summary>
        public async Task ReadParametersAsync(NT1Device dev)
        {
            Log($"Reading parameters: {dev.MacAddress}");

            var target = new IPEndPoint(_deviceAddress, NT1Protocol.DEVICE_PORT);
            for (int page = 0; page < 6; page++)
            {
                byte[] req = NT1Protocol.BuildReadRequest(dev.MacBytes, page);
                // Relies on a socket already created by SearchAsync or WriteParametersAsync; it
                // throws if none exists yet.
                await _udp!.SendAsync(req, req.Length, target);
                await Task.Delay(PAGE_SEND_INTERVAL_MS);
            }

            var received = new int[6];
            var deadline = DateTime.Now.AddMilliseconds(PAGE_READ_TIMEOUT_MS);
            while (DateTime.Now < deadline && received.Sum() < 6)
            {
                var payload = QuickReceive();
                if (payload == null) continue;
                if (!NT1Protocol.IsReadResponse(payload)) continue;
                byte[] mac = NT1Protocol.ExtractMac(payload);
                if (!NT1Protocol.MacEquals(mac, dev.MacBytes)) continue;
                int page = NT1Protocol.ExtractPage(payload);
                // Rejects page numbers outside 0..5 and repeats, so the received count reaches 6
                // only with six distinct pages.
                if (page < 0 || page > 5 || received[page] != 0) continue;
                dev.PageChecksum[page] = NT1Protocol.ExtractChecksum(payload);
                dev.PageData[page] = NT1Protocol.ExtractData(payload);
                // Keeps an untouched copy so a later write can tell changed pages apart and adjust
                // their checksum incrementally.
                dev.OriginalPageData[page] = (byte[])dev.PageData[page].Clone();
                received[page] = 1;
            }

            if (dev.PageData[5] != null)
            {
                var (model, ver, serial) = NT1Parameters.FromPage5(dev.PageData[5]);
                dev.DeviceModel = model;
                dev.FirmwareVersion = ver;
                dev.SerialNumber = serial;
            }
            if (dev.PageData[0] != null)
            {
                var p = NT1Parameters.FromPage0(dev.PageData[0]);
                dev.LocalIP = p.LocalIP;
            }

            Log($"Parameters loaded: {dev.LocalIP} (...{dev.MacAddress[^5..]})");
            ParametersLoaded?.Invoke(dev);
        }

        /// <summary>
        /// Writes all six pages in order, starting from page 0 and patching it with the new
        /// parameters. A rejecting ACK stops at once with false; a page with no ACK is only noted,
        /// and the result is then decided by re-reading the device.
        /// </summary>
        public async Task<bool> WriteParametersAsync(NT1Device dev, NT1Parameters parameters)
        {
            Log("Saving parameters...");

            byte[] page0 = new byte[NT1Protocol.PageDataSize[0]];
            if (dev.PageData[0] != null)
                Array.Copy(dev.PageData[0], page0, dev.PageData[0].Length);
            parameters.ToPage0(page0);

            var udp = CreateUdp(50);
            var target = new IPEndPoint(_deviceAddress, NT1Protocol.DEVICE_PORT);

            // Empties stale datagrams so an earlier ACK cannot be mistaken for one of this write.
            DrainBuffer();

            bool allAcked = true;
            byte[] page0Checksum = new byte[4];
            for (int page = 0; page <= 5; page++)
            {
                // Pages never read are sent as zero-filled buffers of the expected size, with an
                // all-zero checksum when none was read.
                byte[] data = page == 0 ? page0 : (dev.PageData[page] ?? new byte[NT1Protocol.PageDataSize[page]]);
                byte[] oldChecksum = dev.PageChecksum[page] ?? new byte[4];
                byte[] origData = dev.OriginalPageData[page];
                // Unchanged pages resend their old checksum; only changed pages get a recomputed
                // one, which needs the original data.
                byte[] checksum = origData != null && !data.SequenceEqual(origData)
                    ? NT1Protocol.ComputeNewChecksum(oldChecksum, origData, data)
                    : oldChecksum;
                if (page == 0) page0Checksum = checksum;
                byte[] req = NT1Protocol.BuildWriteRequest(dev.MacBytes, page, checksum, data);

                udp.Send(req, req.Length, target);
                WriteProgress?.Invoke(page + 1, 6);

                bool acked = false;
                var deadline = DateTime.Now.AddMilliseconds(WRITE_ACK_TIMEOUT_MS);
                while (DateTime.Now < deadline)
                {
                    var payload = QuickReceive();
                    if (payload == null) continue;
                    if (!NT1Protocol.IsWriteAck(payload)) continue;
                    byte[] mac = NT1Protocol.ExtractMac(payload);
                    if (!NT1Protocol.MacEquals(mac, dev.MacBytes)) continue;
                    if (NT1Protocol.ExtractPage(payload) != page) continue;
                    if (!NT1Protocol.IsWriteSuccess(payload))
                    {
                        Log($"Page {page} write failed (ACK error: {payload[10]:X2})");
                        return false;
                    }
                    acked = true;
                    break;
                }

                if (!acked)
                {
                    allAcked = false;
                }

                await Task.Delay(20);
            }

            // With a missing ACK the device may still have applied the write, possibly under a new
            // IP, so it waits, re-reads and treats a matching Local IP as success. Only LocalIP is
            // compared.
            if (!allAcked)
            {
                await Task.Delay(300);
                CreateUdp(200);
                await ReadParametersAsync(dev);
                if (dev.LocalIP == parameters.LocalIP)
                {
                    Log($"Changes verified (Local IP: {dev.LocalIP})");
                    return true;
                }
                else
                {
                    Log($"Changes not applied (current: {dev.LocalIP}, requested: {parameters.LocalIP})");
                    return false;
                }
            }

            // The cached state is updated only on a fully acknowledged write; the verify path
            // refreshes it by re-reading instead. The stored checksum becomes the one just sent
            // with the new data, so a later write adjusts it from there.
            dev.PageChecksum[0] = page0Checksum;
            dev.PageData[0] = page0;
            dev.OriginalPageData[0] = (byte[])page0.Clone();
            dev.LocalIP = parameters.LocalIP;
            Log("Parameters saved.");
            return true;
        }

        /// <summary>
        /// Both outcomes return true, because a device that is rebooting may not answer.
        /// </summary>
        public Task<bool> RebootAsync(NT1Device dev)
        {
            Log("Sending reboot command: " + dev.MacAddress);
            var udp = CreateUdp(PAGE_READ_TIMEOUT_MS);
            var target = new IPEndPoint(_deviceAddress, NT1Protocol.DEVICE_PORT);

            byte[] req = NT1Protocol.BuildRebootRequest(dev.MacBytes);
            udp.Send(req, req.Length, target);

            var deadline = DateTime.Now.AddMilliseconds(WRITE_ACK_TIMEOUT_MS);
            while (DateTime.Now < deadline)
            {
                var payload = QuickReceive();
                if (payload == null) continue;
                if (!NT1Protocol.IsRebootResponse(payload)) continue;
                byte[] mac = NT1Protocol.ExtractMac(payload);
                if (!NT1Protocol.MacEquals(mac, dev.MacBytes)) continue;
                Log("Reboot ACK received.");
                return Task.FromResult(true);
            }

            Log("No reboot ACK (device may be rebooting)");
            return Task.FromResult(true);
        }

        /// <summary>
        /// Like reboot: true is returned whether or not the ACK arrives.
        /// </summary>
        public Task<bool> RestoreAsync(NT1Device dev)
        {
            Log("Sending factory reset command: " + dev.MacAddress);
            var udp = CreateUdp(PAGE_READ_TIMEOUT_MS);
            var target = new IPEndPoint(_deviceAddress, NT1Protocol.DEVICE_PORT);

            byte[] req = NT1Protocol.BuildRestoreRequest(dev.MacBytes);
            udp.Send(req, req.Length, target);

            var deadline = DateTime.Now.AddMilliseconds(WRITE_ACK_TIMEOUT_MS);
            while (DateTime.Now < deadline)
            {
                var payload = QuickReceive();
                if (payload == null) continue;
                if (!NT1Protocol.IsRestoreResponse(payload)) continue;
                byte[] mac = NT1Protocol.ExtractMac(payload);
                if (!NT1Protocol.MacEquals(mac, dev.MacBytes)) continue;
                Log("Factory reset ACK received.");
                return Task.FromResult(true);
            }

            Log("No factory reset ACK (device may be resetting)");
            return Task.FromResult(true);
        }

        /// <summary>
        /// Returns null when the socket's receive timeout elapses, so the polling loops can check
        /// their deadlines.
        /// </summary>
        private byte[]? QuickReceive()
        {
            try
            {
                var ep = new IPEndPoint(IPAddress.Any, 0);
                return _udp!.Receive(ref ep);
            }
            catch (SocketException) { return null; }
        }

        /// <summary>
        /// Reads at most 51 pending datagrams with a 10 ms timeout and then restores the previous
        /// timeout.
        /// </summary>
        private void DrainBuffer()
        {
            int count = 0;
            int origTimeout = _udp!.Client.ReceiveTimeout;
            _udp.Client.ReceiveTimeout = 10;
            try
            {
                while (true)
                {
                    var ep = new IPEndPoint(IPAddress.Any, 0);
                    _udp.Receive(ref ep);
                    count++;
                    if (count > 50) break;
                }
            }
            catch (SocketException) { }
            _udp.Client.ReceiveTimeout = origTimeout;
        }

        private void Log(string msg) => LogMessage?.Invoke(msg);

        public void Dispose() => _udp?.Close();
    }
}
