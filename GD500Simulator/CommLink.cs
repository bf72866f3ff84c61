using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace GD500Simulator;

/// <summary>
/// 컨트롤러와의 연결 하나 (시리얼 / TCP Client / TCP Server). 패킷을 CP949로 보내고 응답(}# 까지)을 기다림.
/// The last settings are kept so that Reopen can open the same link again.
/// </summary>
internal class CommLink
{
    public enum LinkMode { None, Serial, TcpClient, TcpServer }

    private const int ReplyTimeoutMs = 1000;
    private const int ServerAcceptTimeoutMs = 3000;
    private static readonly Encoding Cp949 = Encoding.GetEncoding(949);

    public LinkMode Mode { get; private set; }
    private string _address = "";
    private int _port;

    private SerialPort? _serial;
    private TcpClient? _client;
    private TcpListener? _listener;
    private Stream? _stream;

    public bool IsOpen => _stream != null || _listener != null;

    public void OpenSerial(string portName, int baud)
    {
        Close();
        _serial = new SerialPort(portName, baud) { ReadTimeout = 50, WriteTimeout = ReplyTimeoutMs };
        _serial.Open();
        _stream = _serial.BaseStream;
        (Mode, _address, _port) = (LinkMode.Serial, portName, baud);
    }

    public void Connect(string ip, int port)
    {
        Close();
        _client = new TcpClient();
        _client.Connect(ip, port);
        _stream = _client.GetStream();
        (Mode, _address, _port) = (LinkMode.TcpClient, ip, port);
    }

    /// <summary>PC가 서버: 컨트롤러가 접속해 오면 그 연결로 주고받음.</summary>
    public void StartServer(string ip, int port)
    {
        Close();
        _listener = new TcpListener(IPAddress.Parse(ip), port);
        _listener.Start();
        (Mode, _address, _port) = (LinkMode.TcpServer, ip, port);
    }

    /// <summary>지난번 설정으로 다시 엶.</summary>
    public void Reopen()
    {
        switch (Mode)
        {
            case LinkMode.Serial: OpenSerial(_address, _port); break;
            case LinkMode.TcpClient: Connect(_address, _port); break;
            case LinkMode.TcpServer:
                _stream?.Dispose(); _client?.Close();
                _stream = null; _client = null;
                WaitForController(ServerAcceptTimeoutMs);
                break;
            default: throw new InvalidOperationException();
        }
    }

    public void Close()
    {
        _stream?.Dispose();
        _serial?.Dispose();
        _client?.Close();
        _listener?.Stop();
        (_stream, _serial, _client, _listener, Mode) = (null, null, null, null, LinkMode.None);
    }

    private void WaitForController(int timeoutMs)
    {
        if (_stream != null || _listener == null) return;
        var accept = _listener.AcceptTcpClientAsync();
        if (!accept.Wait(timeoutMs)) throw new IOException("no controller connected");
        _client = accept.Result;
        _stream = _client.GetStream();
    }

    /// <summary>
    /// 패킷을 보내고 응답을 돌려줌 (시간 안에 응답이 없으면 ""). 끊어진 연결은 IOException.
    /// </summary>
    public string Send(string packet)
    {
        if (Mode == LinkMode.TcpServer) WaitForController(ServerAcceptTimeoutMs);
        var stream = _stream ?? throw new IOException("link closed");
        try
        {
            byte[] bytes = Cp949.GetBytes(packet);
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush();

            var reply = new MemoryStream();
            var buf = new byte[1024];
            var deadline = DateTime.Now.AddMilliseconds(ReplyTimeoutMs);
            while (DateTime.Now < deadline)
            {
                int n;
                if (_client != null)
                {
                    if (!_client.Client.Poll(50_000, SelectMode.SelectRead)) continue;
                    n = stream.Read(buf, 0, buf.Length);
                    // 읽을 수 있다는데 0바이트면 상대가 연결을 끊은 것
                    if (n == 0) throw new IOException("link closed by the controller");
                }
                else
                {
                    try { n = stream.Read(buf, 0, buf.Length); }
                    catch (TimeoutException) { continue; }
                }
                reply.Write(buf, 0, n);
                string text = Cp949.GetString(reply.ToArray());
                if (text.TrimEnd().EndsWith("}#") || text.TrimEnd() == "OK") return text;
            }
            return Cp949.GetString(reply.ToArray());
        }
        catch (Exception ex) when (ex is SocketException or ObjectDisposedException or InvalidOperationException)
        {
            throw new IOException(ex.Message, ex);
        }
    }
}
