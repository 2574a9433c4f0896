using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace JaldaTro.Tests;

/// <summary>Tagged records as gateway and loggers send them (the layout Decode.DecodeMemory reads), as hex.</summary>
internal static class Rec
{
	/// <summary>
	/// The float tag is the channel byte itself, so channels must stay below 0x80 to keep clear of
	/// the integer tags.
	/// </summary>
	public static string Float(int channel, float value)
	{
		var b = new byte[5];
		b[0] = (byte)channel;
		BinaryPrimitives.WriteSingleBigEndian(b.AsSpan(1), value);
		return Convert.ToHexString(b);
	}

	/// <summary>Four-byte integer on channel 0..47 or 128..143.</summary>
	public static string Int(int channel, long value)
	{
		var b = new byte[5];
		// Channels 128..143 map to tags 0xB0..0xBF. For example, 141 gives 0x80 | 61 = 0xBD.
		b[0] = (byte)(0x80 | (channel < 48 ? channel : channel - 80));
		BinaryPrimitives.WriteInt32BigEndian(b.AsSpan(1), unchecked((int)value));
		return Convert.ToHexString(b);
	}

	/// <summary>Two-byte offset-binary value on channel 144..159.</summary>
	public static string UShort(int channel, int value)
	{
		var b = new byte[3];
		// The tag is 0xC0 | (channel − 96), so 144 gives 0xF0 and 159 gives 0xFF.
		b[0] = (byte)(0xC0 | (channel - 96));
		// In offset binary, 42 is sent as 0x802A and −1 as 0x7FFF.
		BinaryPrimitives.WriteUInt16BigEndian(b.AsSpan(1), (ushort)((value + 0x8000) & 0xFFFF));
		return Convert.ToHexString(b);
	}

	/// <summary>2-second units since 1998-01-01, the clock format of gateway and loggers.</summary>
	public static long Units(DateTime time) => (long)((time - new DateTime(1998, 1, 1)).TotalSeconds / 2);
}

/// <summary>A radio logger behind the fake gateway.</summary>
internal sealed class FakeLogger
{
	public uint Serial = 0x1C10042;
	public uint NetId = 0xA;
	public float[] Live = [21.5f, 45.25f, 410f];
	public DateTime Time = new(2026, 12, 13, 9, 0, 0);
	public int TypeSw = 0x6D23; // HLRCB (109), version 2.3
	public byte[] ParamMemory = new byte[0xC00]; // addresses 0x000..0xBFF, parameters from 0x800
	public List<byte> Log = new();
	public int LastRead;
	public int? Co2Reference;
	public byte[] Firmware;

	public FakeLogger()
	{
		// E06 relies on this count for its two channels.
		ParamMemory[0x808] = 2; // scanned channels
	}

	public string HelloHex => Rec.Int(136, 7) + Rec.Int(141, Serial) + Rec.UShort(159, 42) + Rec.UShort(149, (int)NetId);

	public string LiveHex => HelloHex + Rec.Float(0, Live[0]) + Rec.Float(1, Live[1]) + Rec.Float(2, Live[2])
		+ Rec.UShort(152, 12) + Rec.Int(137, Rec.Units(Time)) + Rec.UShort(155, 3012) + Rec.UShort(147, 125);

	public string IdentifyHex => Rec.Int(142, 0x12345678) + Rec.Int(143, Rec.Units(Time)) + Rec.UShort(156, TypeSw)
		+ Rec.Int(130, Log.Count) + Rec.Int(128, 0x10000) + Rec.Int(140, 2000);

	/// <summary>Appends one log sample: the device clock record, then float channels 0, 1, ….</summary>
	public void AddSample(DateTime time, params float[] values)
	{
		var hex = Rec.Int(137, Rec.Units(time)) + string.Concat(values.Select((v, i) => Rec.Float(i, v)));
		Log.AddRange(Convert.FromHexString(hex));
	}
}

/// <summary>
/// Fake FG2 gateway on loopback, written from the text protocol FG2 speaks: greeting "OK:&lt;info&gt;", commands ending
/// in "\n\n", replies of '.'/'#' lines closed by "$RES:&lt;n&gt;" or "$ERROR". Holds loggers and the gateway's files.
/// </summary>
internal sealed class FakeFG2Gateway : IDisposable
{
	private readonly TcpListener _listener;
	/// <summary>
	/// Log and parameter file names take ++_fileNumber, so every new file gets a higher number than
	/// the last.
	/// </summary>
	private int _fileNumber = 1738751256;

	public FakeFG2Gateway(string address = "127.0.0.2", bool infoInGreeting = true, string greeting = null)
	{
		_listener = new TcpListener(IPAddress.Parse(address), 0);
		_listener.Start();
		Address = address;
		Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
		Greeting = greeting;
		InfoInGreeting = infoInGreeting;
		// The loop runs without await. Dispose stops the listener, which ends the loop.
		_ = AcceptLoopAsync();
	}

	public string Address { get; }
	public int Port { get; }
	public string Greeting;
	public bool InfoInGreeting;
	public uint Serial = 0x3C917912;
	public DateTime Time = new(2026, 12, 13, 8, 0, 0);
	public readonly List<FakeLogger> Loggers = new();
	/// <summary>The gateway's files by path ('/'-separated, no leading '/').</summary>
	public readonly Dictionary<string, List<byte>> Files = new();
	public readonly List<string> Commands = new();
	/// <summary>When set, log files are also written under this folder, as a gateway on this machine keeps them.</summary>
	public string LocalFolder;

	public string InfoHex => Rec.Int(141, Serial) + Rec.UShort(156, 0xE423) + Rec.Int(143, Rec.Units(Time));

	public FG2 Client() => new(Address, Port);

	public void Dispose() => _listener.Stop();

	private async Task AcceptLoopAsync()
	{
		try
		{
			while (true)
			{
				// Stopping the listener makes this throw SocketException or
				// ObjectDisposedException, and the catch below ends the loop quietly.
				var client = await _listener.AcceptTcpClientAsync();
				_ = Task.Run(() => Serve(client));
			}
		}
		catch (Exception exception) when (exception is SocketException or ObjectDisposedException)
		{
		}
	}

	private sealed class Session
	{
		public bool DeviceSelected;
		public FakeLogger Logger;
		public string Area;
		public string File;
	}

	private void Serve(TcpClient client)
	{
		using (client)
		{
			var stream = client.GetStream();
			// A set Greeting replaces the normal one, which the bad-greeting tests use. Without
			// info the greeting is a bare "OK:", so FG2 must send "i".
			Send(stream, Greeting ?? (InfoInGreeting ? "OK:" + InfoHex + "\n" : "OK:"));
			var session = new Session();
			var pending = "";
			var buffer = new byte[8192];
			int read;
			try
			{
				while ((read = stream.Read(buffer)) > 0)
				{
					// A command may arrive split over several reads, or several may arrive in one
					// read, so text is kept until "\n\n".
					pending += Encoding.UTF8.GetString(buffer, 0, read);
					int end;
					while ((end = pending.IndexOf("\n\n", StringComparison.Ordinal)) >= 0)
					{
						var command = pending[..end];
						pending = pending[(end + 2)..];
						string reply;
						// Each client runs on its own thread, and all clients share Commands,
						// Files and the loggers.
						lock (this)
						{
							Commands.Add(command);
							reply = Handle(command, session);
						}

						Send(stream, reply);
						// After answering "x", the fake closes the connection.
						if (command == "x")
							return;
					}
				}
			}
			catch (IOException)
			{
			}
		}
	}

	private static void Send(NetworkStream stream, string text) => stream.Write(Encoding.UTF8.GetBytes(text));

	private static string Ok(string lines = "") => lines + "$RES:1\n";

	private const string Error = "$ERROR\n";

	private static string MemoryLines(IReadOnlyList<byte> data, int start, int end)
	{
		var text = new StringBuilder();
		for (var address = start; address < end; address += 32)
		{
			// Each line holds 32 bytes and the last one may be shorter, so 0x880..0xB40 gives 22
			// lines.
			var count = Math.Min(32, end - address);
			text.Append($".{address:X4}:{Convert.ToHexString(data.Skip(address).Take(count).ToArray())}\n");
		}

		return text.ToString();
	}

	/// <summary>
	/// Either separator and a leading one are accepted, so all forms map to the same key.
	/// </summary>
	private static string PathOf(string text) => text.Trim().Replace('\\', '/').TrimStart('/');

	private string Handle(string command, Session s)
	{
		// Logger commands fail when nothing is selected or when the selection matched no logger.
		var logger = s.DeviceSelected ? s.Logger : null;
		switch (command)
		{
			case "i":
				return Ok("#0 INFO: " + InfoHex + "\n");
			case "s7 0 $1 $0":
				s.DeviceSelected = false;
				s.Logger = null;
				s.Area = s.File = null;
				return Ok();
			case "h":
				return Ok(string.Concat(Loggers.Select(l => "." + l.HelloHex + "\n")));
			case "h1":
				return Ok(string.Concat(Loggers.Select(l => "." + l.LiveHex + "\n")));
			case "g1" or "g2" or "g3" or "g4":
				s.Area = command;
				s.File = null;
				return Ok();
			case "p":
				s.Area = null;
				return Ok();
			case "o":
				return logger == null ? Error : Ok();
			case "x":
				return "$RES:3\n";
			case "l" when s.File != null:
				return Ok(string.Concat(Files.Where(f => Path.GetDirectoryName(f.Key) == s.File)
					.Select(f => $". {f.Value.Count} \"{Path.GetFileName(f.Key)}\"\n")));
			case "Q":
				// Takes the new parameter file as the gateway's current one; the gateway then restarts.
				var newPar = $"{Serial:X}/par/{Serial:X}_newpar.f2p";
				if (!Files.Remove(newPar, out var parameters))
					return Error;
				Files[$"{Serial:X}/par/{Serial:X}_{++_fileNumber}.f2p"] = parameters;
				return "$RES:-5\n";
			// An open file takes precedence over the g2 area. "g " and "g1".."g4" each clear the
			// other, so at most one is set.
			case "c" when s.File != null:
				Files[s.File] = new List<byte>();
				return Ok();
			case "c" when s.Area == "g2":
				if (logger == null)
					return Error;
				logger.Log.Clear();
				// Clearing also resets the read mark, so the next incremental read starts at 0.
				logger.LastRead = 0;
				return Ok();
			case "m" when s.Area == "g3":
				return logger == null ? Error : Ok("." + logger.IdentifyHex + "\n");
			case "m 0 -1" when s.File != null:
				return Files.TryGetValue(s.File, out var file) ? Ok(MemoryLines(file, 0, file.Count)) : Error;
			case "m-1" when s.Area == "g2":
				return logger == null ? Error : Ok(SaveLog(logger, logger.LastRead));
			case "w-2" when s.Area == "g4":
				if (logger == null || !Files.TryGetValue($"{logger.Serial:X}/par/{logger.Serial:X}_firmware.bin", out var firmware))
					return Error;
				logger.Firmware = firmware.ToArray();
				return Ok();
		}

		if (command.StartsWith("s$1d 0 $", StringComparison.Ordinal))
		{
			var ids = command.Split(" $");
			s.DeviceSelected = true;
			// Selection succeeds even when no logger matches. Logger then stays null and later
			// commands fail.
			s.Logger = Loggers.FirstOrDefault(l => l.NetId == Convert.ToUInt32(ids[1], 16) && l.Serial == Convert.ToUInt32(ids[2], 16));
			return Ok();
		}

		if (command.StartsWith("g ", StringComparison.Ordinal))
		{
			s.File = PathOf(command[2..]);
			s.Area = null;
			return Ok();
		}

		if (command.StartsWith("w :", StringComparison.Ordinal) && s.File != null && Files.TryGetValue(s.File, out var written))
		{
			written.AddRange(Convert.FromHexString(command[3..]));
			return Ok();
		}

		if (command.StartsWith("m$", StringComparison.Ordinal) && logger != null)
		{
			var range = command.Split('$');
			int start = Convert.ToInt32(range[1], 16), end = Convert.ToInt32(range[2], 16);
			if (s.Area == "g1" && end <= logger.ParamMemory.Length)
				return Ok(MemoryLines(logger.ParamMemory, start, end));
			if (s.Area == "g2" && end <= logger.Log.Count)
				return Ok(SaveLog(logger, start, end));
			return Error;
		}

		if (command.StartsWith("w$", StringComparison.Ordinal) && s.Area == "g1" && logger != null)
		{
			var parts = command.Split('$');
			var address = Convert.ToInt32(parts[1], 16);
			var data = Convert.FromHexString(parts[2]);
			// Writes reaching past the end of parameter memory are refused, and this is what stops
			// WriteParameters.
			if (address + data.Length > logger.ParamMemory.Length)
				return Error;
			data.CopyTo(logger.ParamMemory, address);
			return Ok();
		}

		if (command.StartsWith("acz", StringComparison.Ordinal) && logger != null)
		{
			logger.Co2Reference = int.Parse(command[3..]);
			return Ok();
		}

		if (command.StartsWith('t') && long.TryParse(command[1..], out var units))
		{
			var time = new DateTime(1998, 1, 1).AddSeconds(units * 2);
			// When deselected, "t" sets the gateway clock, and when selected, the logger's clock.
			// A selection that matched no logger fails.
			if (!s.DeviceSelected)
				Time = time;
			else if (logger != null)
				logger.Time = time;
			else
				return Error;
			return Ok();
		}

		return Error;
	}

	/// <summary>Copies log memory [start, end) into a gateway file and names it as "#0 MEM2" does.</summary>
	private string SaveLog(FakeLogger logger, int start, int end = -1)
	{
		// An end of −1 means up to the end of the log, as "m-1" asks.
		end = end < 0 ? logger.Log.Count : end;
		var name = $"nddata/{logger.Serial:X}/{logger.Serial:X}_{++_fileNumber}.f2l";
		Files[name] = logger.Log.Skip(start).Take(end - start).ToList();
		if (LocalFolder != null)
		{
			Directory.CreateDirectory(Path.Combine(LocalFolder, Path.GetDirectoryName(name)));
			File.WriteAllBytes(Path.Combine(LocalFolder, name), Files[name].ToArray());
		}

		// The read mark moves to the end of what was copied, so the next "m-1" returns only newer
		// bytes.
		logger.LastRead = end;
		return $"#0 MEM2 1 \"{name}\"\n";
	}
}
