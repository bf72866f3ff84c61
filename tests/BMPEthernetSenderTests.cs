using System.Net;
using System.Net.Sockets;
using System.Reflection;
using BMPEthernetSender;
using GD500Controller;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GD500.Tests;

public class BMPEthernetSenderTests
{
    static bool Prop(object result, string name) => (bool)result.GetType().GetProperty(name)!.GetValue(result)!;

    static void SetField(object target, string name, object value) =>
        target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(target, value);

    /// <summary>A peer of the test's own: reads each 520-byte frame and answers with the next reply.</summary>
    static (int port, List<byte[]> frames) Peer(params string[] replies)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var frames = new List<byte[]>();
        new Thread(() =>
        {
            using var client = listener.AcceptTcpClient();
            var stream = client.GetStream();
            for (int i = 0; ; i++)
            {
                var frame = new byte[520];
                int got = 0, n;
                while (got < 520 && (n = stream.Read(frame, got, 520 - got)) > 0) got += n;
                if (got < 520) break;
                lock (frames) frames.Add(frame);
                var reply = System.Text.Encoding.ASCII.GetBytes(replies[Math.Min(i, replies.Length - 1)]);
                stream.Write(reply, 0, reply.Length);
            }
            listener.Stop();
        }) { IsBackground = true }.Start();
        return (((IPEndPoint)listener.LocalEndpoint).Port, frames);
    }

    static void Transfer(Form1 form, string file, int port, int fileNo) =>
        Dialogs.Call(form, "SendBMPFileWithGD500CompatibleCRC16", file, "127.0.0.1", port, fileNo);

    static string TempFile(byte[] data)
    {
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".bmp");
        File.WriteAllBytes(path, data);
        return path;
    }

    [Fact]
    public void PacketFrameAndRepliesAsTheTransferSeesThem()
    {
        var (port, frames) = Peer("OK", "ER:5", "OK:F3");
        using var form = new Form1();
        using var client = new TcpClient("127.0.0.1", port);
        SetField(form, "networkStream", client.GetStream());
        SetField(form, "currentFileNumber", 3);
        byte[] data = Enumerable.Range(0, 100).Select(i => (byte)i).ToArray();

        var ok = Dialogs.Call(form, "SendGD500CompatibleCRC16Packet", (byte)3, (byte)5, data, true);
        var crcError = Dialogs.Call(form, "SendGD500CompatibleCRC16Packet", (byte)3, (byte)5, data, true);
        var done = Dialogs.Call(form, "SendGD500CompatibleCRC16Packet", (byte)3, (byte)5, data, true);

        Assert.True(Prop(ok, "Success") && !Prop(ok, "IsFileCompleted"));
        Assert.True(!Prop(crcError, "Success") && Prop(crcError, "IsCRCError"));
        Assert.True(Prop(done, "Success") && Prop(done, "IsFileCompleted"));

        byte[] frame = frames[0];
        Assert.Equal(new byte[] { 0x02, 0x03, 3, 5 }, frame.Take(4));
        Assert.Equal(data, frame.Skip(4).Take(100));
        Assert.All(frame.Skip(104).Take(412), b => Assert.Equal(0, b));
        // CRC16-CCITT (0x1021, start 0xFFFF) over FNo, PNo and the 512 data bytes, little-endian.
        ushort crc = 0xFFFF;
        foreach (byte b in frame.Skip(2).Take(514))
        {
            crc ^= (ushort)(b << 8);
            for (int j = 0; j < 8; j++) crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
        }
        Assert.Equal(new byte[] { (byte)crc, (byte)(crc >> 8), 0x04, 0x05 }, frame.Skip(516));
    }

    [Fact]
    public void BmpArrivesWholeAtTheControllerStandIn()
    {
        string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        int port = new ControllerStandIn(dir).Listen(0);
        string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".bmp");
        using (var bmp = new Bitmap(20, 20))
        {
            bmp.SetPixel(3, 4, Color.Red);
            bmp.Save(file, System.Drawing.Imaging.ImageFormat.Bmp);
        }
        Assert.True(new FileInfo(file).Length % 512 != 0 && new FileInfo(file).Length > 1024);

        using var form = new Form1();
        using var dialogs = new Dialogs();
        Transfer(form, file, port, 2);

        Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(Path.Combine(dir, "file2.bmp")));
        Assert.Contains(dialogs.Texts, t => t.Contains("File2 전송 완료"));
        Assert.Contains("완료 신호 수신됨", Dialogs.Field<Label>(form, "lblStatus").Text);
    }

    [Fact]
    public void CrcErrorReplyIsRetried()
    {
        var (port, frames) = Peer("ER:0", "OK:F1");
        using var form = new Form1();
        using var dialogs = new Dialogs();
        Transfer(form, TempFile(new byte[600]), port, 1);

        Assert.Equal(2, frames.Count);
        Assert.Equal(frames[0], frames[1]);
        Assert.Contains(dialogs.Texts, t => t.Contains("File1 전송 완료"));
    }

    [Fact]
    public void CompletionForAnotherFileIsNotTakenAsDone()
    {
        var (port, frames) = Peer("OK:F2");
        using var form = new Form1();
        var ex = Assert.Throws<TargetInvocationException>(() => Transfer(form, TempFile(new byte[600]), port, 1));

        Assert.Contains("최대 재시도 초과", ex.InnerException!.Message);
        Assert.Equal(3, frames.Count);
    }
}
