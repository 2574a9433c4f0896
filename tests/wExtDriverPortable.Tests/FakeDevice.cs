using System.Net;
using System.Net.Sockets;
using System.Text;

namespace wExtDriverPortable.Tests;

/// <summary>
/// A device on a loopback TCP port (reached through the TCP port driver, as a serial server or
/// Modbus TCP device would be). Received bytes collect until Answer returns non-null: the bytes
/// it returns are sent back (an empty array sends nothing), and collecting starts again.
/// </summary>
public sealed class FakeDevice : IDisposable
{
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly Func<byte[], byte[]> _answer;
    public readonly List<byte[]> Requests = new();

    public FakeDevice(Func<byte[], byte[]> answer)
    {
        _answer = answer;
        _listener.Start();
        new Thread(AcceptLoop) { IsBackground = true }.Start();
    }

    public string Address => $"127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}";

    /// <summary>
    /// Text protocol: the request is complete when it ends in one of the end characters; the
    /// answer is sent as text (null: stay silent). Blank requests get no answer.
    /// </summary>
    public static FakeDevice Text(Func<string, string> answer, string ends = "\r\n") => new(b =>
        !ends.Contains((char)b[^1]) ? null
        : Encoding.ASCII.GetString(b).Trim() == "" ? Array.Empty<byte>()
        : Encoding.ASCII.GetBytes(answer(Encoding.ASCII.GetString(b)) ?? ""));

    /// <summary>Sent to every new connection before anything is read (a device that talks unasked).</summary>
    public Func<string> OnConnect;

    /// <summary>Waits until a request containing text has been received.</summary>
    public bool Received(string text) => SpinWait.SpinUntil(() => TextRequests.Any(r => r.Contains(text)), 2000);

    public List<string> TextRequests { get { lock (Requests) return Requests.Select(Encoding.ASCII.GetString).ToList(); } }

    // Plain threads, so the device answers even while the tests keep pool threads busy.
    private void AcceptLoop()
    {
        try
        {
            while (true)
            {
                var client = _listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }
        catch (ObjectDisposedException) { }
        catch (SocketException) { }
        catch (InvalidOperationException) { }
    }

    private void Serve(TcpClient client)
    {
        using (client)
        {
            var stream = client.GetStream();
            var pending = new List<byte>();
            var buf = new byte[4096];
            try
            {
                if (OnConnect?.Invoke() is string greeting)
                    stream.Write(Encoding.ASCII.GetBytes(greeting));
                int n;
                while ((n = stream.Read(buf)) > 0)
                {
                    pending.AddRange(buf.Take(n));
                    var request = pending.ToArray();
                    var reply = _answer(request);
                    if (reply == null)
                        continue;
                    lock (Requests) Requests.Add(request);
                    pending.Clear();
                    stream.Write(reply);
                }
            }
            catch (IOException) { }
        }
    }

    public void Dispose() => _listener.Stop();
}

/// <summary>Modbus register map answering Modbus TCP or Modbus RTU (over TCP) requests.</summary>
public sealed class ModbusMap
{
    public Dictionary<int, ushort> Holding = new();
    public Dictionary<int, ushort> Input = new();
    /// <summary>Coils (function 1/5) live in Holding, discrete inputs (function 2) in Input.</summary>
    public byte Unit = 1;

    public static ushort[] Text(string s) => Enumerable.Range(0, s.Length / 2).Select(i => (ushort)(s[2 * i] << 8 | s[2 * i + 1])).ToArray();

    public void Set(Dictionary<int, ushort> map, int addr, params ushort[] words)
    {
        for (int i = 0; i < words.Length; i++) map[addr + i] = words[i];
    }

    /// <summary>PDU in (function, fields...) → PDU out; unknown registers give exception code 2.</summary>
    private byte[] Pdu(byte[] pdu)
    {
        byte fc = pdu[0];
        int addr = pdu[1] << 8 | pdu[2], n = pdu[3] << 8 | pdu[4];
        var map = fc is 2 or 4 ? Input : Holding;
        switch (fc)
        {
            case 1 or 2 or 3 or 4:
                if (Enumerable.Range(addr, n).Any(a => !map.ContainsKey(a)))
                    return new byte[] { (byte)(fc | 0x80), 2 };
                if (fc <= 2)
                    return new byte[] { fc, (byte)((n + 7) / 8) }.Concat(Enumerable.Range(0, (n + 7) / 8)
                        .Select(b => (byte)Enumerable.Range(0, Math.Min(8, n - 8 * b)).Sum(i => map[addr + 8 * b + i] != 0 ? 1 << i : 0))).ToArray();
                return new byte[] { fc, (byte)(2 * n) }.Concat(Enumerable.Range(addr, n).SelectMany(a => new[] { (byte)(map[a] >> 8), (byte)map[a] })).ToArray();
            case 5:
                Holding[addr] = (ushort)(n == 0xFF00 ? 1 : 0);
                return pdu[..5];
            case 6:
                Holding[addr] = (ushort)n;
                return pdu[..5];
            case 16:
                for (int i = 0; i < n; i++) Holding[addr + i] = (ushort)(pdu[6 + 2 * i] << 8 | pdu[7 + 2 * i]);
                return pdu[..5];
            default:
                return new byte[] { (byte)(fc | 0x80), 1 };
        }
    }

    /// <summary>Modbus TCP: 7-byte header (transaction, protocol, length, unit) + PDU.</summary>
    public FakeDevice ServeTcp() => new(req =>
    {
        if (req.Length < 6 || req.Length < 6 + (req[4] << 8 | req[5])) return null;
        var pdu = Pdu(req[7..]);
        return req[..4].Concat(new[] { (byte)((pdu.Length + 1) >> 8), (byte)(pdu.Length + 1), req[6] }).Concat(pdu).ToArray();
    });

    /// <summary>Modbus RTU: unit + PDU + CRC; a frame for another unit or with a wrong CRC gets no answer.</summary>
    public FakeDevice ServeRtu() => new(req =>
    {
        int len = req.Length > 1 && req[1] == 16 ? (req.Length > 6 ? 9 + req[6] : int.MaxValue) : 8;
        if (req.Length < len) return null;
        if (req[0] != Unit || Crc(req, len - 2) != (req[len - 2] | req[len - 1] << 8)) return Array.Empty<byte>();
        var frame = new[] { Unit }.Concat(Pdu(req[1..(len - 2)])).ToArray();
        ushort crc = Crc(frame, frame.Length);
        return frame.Concat(new[] { (byte)crc, (byte)(crc >> 8) }).ToArray();
    });

    /// <summary>CRC-16 of Modbus RTU frames (written here from the Modbus specification).</summary>
    public static ushort Crc(byte[] data, int length)
    {
        ushort crc = 0xFFFF;
        for (int i = 0; i < length; i++)
        {
            crc ^= data[i];
            for (int b = 0; b < 8; b++) crc = (ushort)((crc & 1) != 0 ? crc >> 1 ^ 0xA001 : crc >> 1);
        }
        return crc;
    }
}
