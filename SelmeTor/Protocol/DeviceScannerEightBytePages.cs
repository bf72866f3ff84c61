/*
 * Discovers devices with a UDP broadcast, then reads, writes, reboots or resets them over the same
 * socket. SearchAsync opens the socket on a random port, starts a background listener and
 * broadcasts a search. Each answering MAC gets one NT1Device and one background read of its six
 * 8-byte pages. Every page read registers a completion in _pendingReads before sending, and the
 * listener completes it when a matching read reply arrives, so reads and writes get answers only
 * while that listener runs. SearchAsync must therefore run before the other operations, which all
 * send through its socket.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using SelmeTor.Models;

namespace SelmeTor.Protocol;

/// <summary>
/// Finds devices by UDP broadcast, reads their six 8-byte parameter pages, and writes or reboots
/// them; one socket, one listener and one token source serve a search and the reads, writes and
/// reboots after it, until the next search or Dispose closes them.
/// </summary>
public sealed class DeviceScanner : IDisposable
{
    /// <summary>
    /// Bound to the chosen local IP and a random port; replaced by each search, closed and set to
    /// null by StopSearch.
    /// </summary>
    private UdpClient? _udp;
    /// <summary>
    /// Stops the listener and pending page reads; a read that sees this token cancelled rethrows
    /// instead of returning null.
    /// </summary>
    private CancellationTokenSource? _cts;
    // Page reads waiting for their reply, by MAC, page and transaction id; the listener hands each
    // reply to its read.
    private readonly ConcurrentDictionary<(string, byte, byte), TaskCompletionSource<byte[]>> _pendingReads = new();

    public event Action<NT1Device>? DeviceFound;
    public event Action<NT1Device>? ParametersLoaded;
    public event Action<string>? LogMessage;
    public event Action<int, int>? WriteProgress;

    /// <summary>
    /// Returns the devices that answered within waitMs plus a 500 ms grace. The list is a snapshot,
    /// so devices whose pages load afterwards still raise ParametersLoaded. Any earlier search
    /// socket is closed first.
    /// </summary>
    public async Task<List<NT1Device>> SearchAsync(string bindIp, int waitMs = 2000)
    {
        StopSearch();
        _cts = new CancellationTokenSource();
        var found = new ConcurrentDictionary<string, NT1Device>();
        // The upper bound is exclusive, so the port lies in 60000–64999.
        var port = new Random().Next(60000, 65000);
        _udp = new UdpClient(new IPEndPoint(IPAddress.Parse(bindIp), port));
        _udp.EnableBroadcast = true;
        // Gives each MAC only one background parameter read per search, however many answers it
        // sends.
        var deviceCompleteGuard = new ConcurrentDictionary<string, bool>();
        _ = Task.Run(async () =>
        {
            try
            {
                while (!_cts.Token.IsCancellationRequested)
                {
                    var result = await _udp.ReceiveAsync(_cts.Token);
                    var pkt = result.Buffer;
                    if (pkt.Length < 25 || pkt[0] != Protocol.SPECIAL_COMMAND) continue;
                    // Read replies are routed first: one whose MAC, page and transaction id match
                    // a pending read completes it and is not treated as a search answer.
                    if (pkt[15] == Protocol.PROTOCOL_READ &&
                        _pendingReads.TryRemove((FormatMac(pkt, 3), pkt[16], pkt[17]), out var read))
                    {
                        read.TrySetResult(pkt);
                        continue;
                    }
                    // Other packets count as search answers only when bytes 13 and 15 differ by at
                    // most 5 and byte 17 is 10.
                    if (Math.Abs(pkt[13] - pkt[15]) > 5) continue;
                    if (pkt[17] != 10) continue;
                    var mac = FormatMac(pkt, 3);
                    var dev = found.GetOrAdd(mac, _ => new NT1Device
                    {
                        MacAddress = mac,
                        RemoteIP = result.RemoteEndPoint.Address.ToString(),
                        RemotePort = result.RemoteEndPoint.Port,
                    });
                    bool isNew = false;
                    // The first answer with a nonzero byte 21 sets LocalIP from bytes 21–24 and
                    // raises DeviceFound. For example, bytes 192, 168, 1, 20 give 192.168.1.20.
                    // Later answers leave LocalIP unchanged.
                    lock (dev) { isNew = dev.LocalIP == "0.0.0.0" && pkt[21] != 0; }
                    if (isNew)
                    {
                        lock (dev) { dev.LocalIP = $"{pkt[21]}.{pkt[22]}.{pkt[23]}.{pkt[24]}"; }
                        DeviceFound?.Invoke(dev);
                    }
                    if (!deviceCompleteGuard.TryAdd(mac, true)) continue;
                    _ = Task.Run(async () =>
                    {
                        // Runs off the listener so the listener can keep receiving the replies
                        // this read waits for. A page timeout is logged, and ParametersLoaded is
                        // not raised.
                        try { await ReadParametersAsync(dev); ParametersLoaded?.Invoke(dev); }
                        catch (Exception ex) { Log($"Parameter read failed ({mac}): {ex.Message}"); }
                    });
                }
            }
            catch (OperationCanceledException) { }
            catch (ObjectDisposedException) { }
        }, _cts.Token);
        try
        {
            await SendSearchRequestAsync();
            var deadline = DateTimeOffset.UtcNow.AddMilliseconds(waitMs);
            // Polls every 50 ms so that a cancelled token ends the wait early.
            while (DateTimeOffset.UtcNow < deadline && !_cts.Token.IsCancellationRequested)
                await Task.Delay(50);
            // Extra grace so that page reads started near the deadline can finish before the
            // list is returned.
            await Task.Delay(500);
        }
        catch
        {
            // A failed search closes its socket; a finished one keeps the socket and the listener
            // for the reads, writes, reboots and restores that follow.
            StopSearch();
            throw;
        }
        return found.Values.ToList();
    }

    /// <summary>
    /// Reads pages 0–5 in order into PageData. A missing page throws and leaves the later pages
    /// unread. Parameters are decoded from page 0 only.
    /// </summary>
    private async Task ReadParametersAsync(NT1Device dev)
    {
        for (int pageIdx = 0; pageIdx < 6; pageIdx++)
        {
            var data = await SendReadBlockAsync(dev, (byte)pageIdx);
            if (data == null) throw new Exception($"Page {pageIdx} read timeout");
            dev.PageData[pageIdx] = data;
        }
        dev.Parameters = NT1Parameters.FromPage0(dev.PageData[0]!);
        dev.IsParametersLoaded = true;
    }

    /// <summary>
    /// The source is the host id, the target is the search id, and bytes 15–17 stay zero.
    /// </summary>
    private async Task SendSearchRequestAsync()
    {
        var buf = new byte[18];
        buf[0] = Protocol.SPECIAL_COMMAND;
        buf[1] = (byte)'S'; buf[2] = (byte)'E';
        WriteDeviceId(buf.AsSpan(3, 6), Protocol._hostId);
        WriteDeviceId(buf.AsSpan(9, 6), Protocol.DEVICE_ID_SEARCH);
        buf[15] = 0;
        buf[16] = 0;
        buf[17] = 0;

        await _udp!.SendAsync(buf, buf.Length, new IPEndPoint(IPAddress.Broadcast, Protocol.PORT));
    }

    /// <summary>
    /// Returns the 8 data bytes at offsets 19–26 of the reply, or null on timeout or a closed
    /// socket. Cancellation of the search token propagates to the caller.
    /// </summary>
    private async Task<byte[]?> SendReadBlockAsync(NT1Device dev, byte page, int timeoutMs = Protocol.READ_TIMEOUT)
    {
        var tid = NextTransactionId();
        var cts = _cts!.Token;

        var buf = new byte[18];
        buf[0] = Protocol.SPECIAL_COMMAND;
        buf[1] = (byte)'S'; buf[2] = (byte)'E';
        WriteDeviceId(buf.AsSpan(3, 6), Protocol._hostId);
        WriteDeviceId(buf.AsSpan(9, 6), Protocol.DEVICE_ID_BROADCAST);
        buf[15] = Protocol.PROTOCOL_READ;
        buf[16] = page;
        buf[17] = tid;

        // The listener is the only receiver on the socket; it completes this read with the reply.
        var reply = _pendingReads[(dev.MacAddress, page, tid)] = new TaskCompletionSource<byte[]>();
        await _udp!.SendAsync(buf, buf.Length, new IPEndPoint(IPAddress.Broadcast, Protocol.PORT));
        // The linked source ends the wait on either the per-read timeout or the search token.
        using var innerCts = new CancellationTokenSource(timeoutMs);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cts, innerCts.Token);
        try
        {
            while (!linked.Token.IsCancellationRequested)
            {
                var pkt = await reply.Task.WaitAsync(linked.Token);
                if (pkt.Length < 25 || pkt[0] != Protocol.SPECIAL_COMMAND) continue;
                if (FormatMac(pkt, 3) != dev.MacAddress) continue;
                if (pkt[15] != Protocol.PROTOCOL_READ) continue;
                if (pkt[16] != page) continue;
                if (pkt[17] != tid) continue;
                var data = new byte[8];
                Array.Copy(pkt, 19, data, 0, 8);
                return data;
            }
        }
        catch (OperationCanceledException) when (!cts.IsCancellationRequested) { }
        catch (OperationCanceledException) { throw; }
        catch (ObjectDisposedException) { return null; }
        finally { _pendingReads.TryRemove((dev.MacAddress, page, tid), out _); }
        return null;
    }

    /// <summary>
    /// Writes pages 0–5 from p.ToPageData and confirms each by reading it back, with up to three
    /// attempts per page 100 ms apart. Returns false at the first page that never matches; earlier
    /// pages stay written and Parameters is unchanged. On success, IsParametersLoaded is cleared,
    /// since Parameters now holds p rather than values read from the device.
    /// </summary>
    public async Task<bool> WriteParametersAsync(NT1Device dev, NT1Parameters p)
    {
        var pages = p.ToPageData();
        for (int pageIdx = 0; pageIdx < 6; pageIdx++)
        {
            WriteProgress?.Invoke(pageIdx + 1, 6);
            var expected = pages[pageIdx];
            bool ok = false;
            for (int attempt = 0; attempt < 3 && !ok; attempt++)
            {
                if (attempt > 0) await Task.Delay(100);
                await SendWriteBlockAsync(dev, (byte)pageIdx, expected);
                var verify = await SendReadBlockAsync(dev, (byte)pageIdx);
                ok = verify != null && verify.SequenceEqual(expected);
            }
            if (!ok) return false;
        }
        dev.Parameters = p;
        dev.IsParametersLoaded = false;
        return true;
    }

    /// <summary>
    /// The 26-byte frame is the 18-byte header followed by the 8 page bytes at offsets 18–25,
    /// addressed to the device id but sent as a broadcast.
    /// </summary>
    private async Task SendWriteBlockAsync(NT1Device dev, byte page, byte[] data)
    {
        var buf = new byte[26];
        buf[0] = Protocol.SPECIAL_COMMAND;
        buf[1] = (byte)'S'; buf[2] = (byte)'E';
        WriteDeviceId(buf.AsSpan(3, 6), Protocol._hostId);
        WriteDeviceId(buf.AsSpan(9, 6), dev.MacAddress);
        buf[15] = Protocol.PROTOCOL_WRITE;
        buf[16] = page;
        buf[17] = NextTransactionId();
        Array.Copy(data, 0, buf, 18, 8);
        await _udp!.SendAsync(buf, buf.Length, new IPEndPoint(IPAddress.Broadcast, Protocol.PORT));
    }

    /// <summary>
    /// Sent unicast to the address the device answered from, then waits 3 s before returning.
    /// </summary>
    public async Task RebootAsync(NT1Device dev)
    {
        var buf = new byte[18];
        buf[0] = Protocol.SPECIAL_COMMAND;
        buf[1] = (byte)'S'; buf[2] = (byte)'E';
        WriteDeviceId(buf.AsSpan(3, 6), Protocol._hostId);
        WriteDeviceId(buf.AsSpan(9, 6), dev.MacAddress);
        buf[15] = Protocol.PROTOCOL_REBOOT;
        buf[16] = 0; buf[17] = 8;
        await _udp!.SendAsync(buf, buf.Length, new IPEndPoint(IPAddress.Parse(dev.RemoteIP), Protocol.PORT));
        await Task.Delay(3000);
    }

    /// <summary>
    /// Same frame as RebootAsync, with the default command and byte 17 set to 9, also followed by a
    /// 3 s wait.
    /// </summary>
    public async Task RestoreAsync(NT1Device dev)
    {
        var buf = new byte[18];
        buf[0] = Protocol.SPECIAL_COMMAND;
        buf[1] = (byte)'S'; buf[2] = (byte)'E';
        WriteDeviceId(buf.AsSpan(3, 6), Protocol._hostId);
        WriteDeviceId(buf.AsSpan(9, 6), dev.MacAddress);
        buf[15] = Protocol.PROTOCOL_DEFAULT;
        buf[16] = 0; buf[17] = 9;
        await _udp!.SendAsync(buf, buf.Length, new IPEndPoint(IPAddress.Parse(dev.RemoteIP), Protocol.PORT));
        await Task.Delay(3000);
    }

    /// <summary>
    /// Reads six big-endian 16-bit values from the 12 bytes at offset and joins them as five-digit
    /// decimals. For example, bytes 01 02 give 00258, so the result is 30 digits plus 5 dots.
    /// </summary>
    private static string FormatMac(byte[] buf, int offset)
    {
        var sb = new StringBuilder();
        for (int i = 0; i < 6; i++)
        {
            if (i > 0) sb.Append('.');
            sb.Append(BinaryPrimitives.ReadUInt16BigEndian(buf.AsSpan(offset + i * 2)).ToString("D5"));
        }
        return sb.ToString();
    }

    /// <summary>
    /// Writes the first three entries of mac big-endian into the 6-byte span.
    /// </summary>
    private static void WriteDeviceId(Span<byte> buf6, ushort[] mac)
    {
        for (int i = 0; i < 3; i++)
            BinaryPrimitives.WriteUInt16BigEndian(buf6[(i * 2)..], mac[i]);
    }

    /// <summary>
    /// Parses up to three dot-separated parts. A part that is not a valid ushort leaves its two
    /// bytes untouched, which is zero in a fresh buffer.
    /// </summary>
    private static void WriteDeviceId(Span<byte> buf6, string id)
    {
        var parts = id.Split('.');
        for (int i = 0; i < 3 && i < parts.Length; i++)
            if (ushort.TryParse(parts[i], out var value))
                BinaryPrimitives.WriteUInt16BigEndian(buf6[(i * 2)..], value);
    }

    /// <summary>
    /// Cancelling first ends the listener's pending receive before the socket closes. Errors from
    /// either step are swallowed, so this method does not throw.
    /// </summary>
    private void StopSearch()
    {
        try { _cts?.Cancel(); } catch { }
        try { _udp?.Close(); } catch { }
        _udp = null;
    }

    private void Log(string msg) => LogMessage?.Invoke(msg);

    /// <summary>
    /// Same as StopSearch; the scanner needs a new search before further sends.
    /// </summary>
    public void Dispose()
    {
        StopSearch();
    }
}
