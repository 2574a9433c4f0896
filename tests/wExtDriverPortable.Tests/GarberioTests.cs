using System.Text;
using Kvaser.CanLib;
using wDevicePortable.PortDriver;
using wExtDriverPortable.Garberio;
using Xunit;

namespace wExtDriverPortable.Tests;

/// <summary>The CAN forwarding-node port against a second handle on the same virtual CAN channel.</summary>
public class GarberioTests
{
    private static (int Id, byte[] Data) Receive(int handle)
    {
        var data = new byte[8];
        // Fails after 2 s if no frame arrives.
        Assert.Equal(Canlib.canStatus.canOK, Canlib.canReadWait(handle, out int id, data, out _, out _, out _, 2000));
        return (id, data);
    }

    private static void Send(int handle, int id, params byte[] data)
    {
        // Frames are padded to 8 bytes and always sent with a length of 8.
        Canlib.canWrite(handle, id, data.Concat(new byte[8 - data.Length]).ToArray(), 8, 0);
        Thread.Sleep(20); // the driver hands each frame to its own task; give each time to land in order
    }

    [Fact]
    public void PortDriverGarberio_splits_requests_into_frames_and_reassembles_the_reply()
    {
        // Each test uses its own channel; "7-5" addresses node 5 on channel 7.
        int node = Canlib.canOpenChannel(7, 0);
        Canlib.canBusOn(node);
        int port = Port.Open(typeof(PortDriverGarberio), "7-5", 100);
        Assert.True(port > 0);

        Port.Write(port, Encoding.ASCII.GetBytes("HELLO WORLD"));
        var frames = new[] { Receive(node), Receive(node), Receive(node) };
        // Requests to node 5 leave on 0x405; replies are accepted on 0x385.
        Assert.All(frames, f => Assert.Equal(0x405, f.Id));
        // A type-1 frame leads with the length 11, little-endian, in bytes 1–4.
        Assert.Equal(new byte[] { 1, 11, 0, 0, 0, 10, 0, 0 }, frames[0].Data);
        Assert.Equal("HELLO WORLD", Encoding.ASCII.GetString(frames[1].Data[1..].Concat(frames[2].Data[1..5]).ToArray()));
        // Type-2 frames carry up to 7 data bytes after the type byte: 11 = 7 + 4.
        Assert.Equal(2, frames[2].Data[0]);

        Send(node, 0x385, 1, 10, 0, 0, 0);
        Send(node, 0x385, 2, 0x61, 0x62, 0x63, 0x64, 0x65, 0x66, 0x67);
        Send(node, 0x385, 2, 0x68, 0x69, 0x6A);
        var buf = new byte[10];
        Assert.Equal(10, Port.Read(port, ref buf, 2000));
        Assert.Equal("abcdefghij", Encoding.ASCII.GetString(buf));

        // an abort frame drops the partial reply, so nothing can be read
        Send(node, 0x385, 1, 10, 0, 0, 0);
        Send(node, 0x385, 2, 1, 2);
        // A type-3 frame aborts the partial reply.
        Send(node, 0x385, 3);
        Send(node, 0x385, 2, 3, 4);
        buf = new byte[10];
        // -1 means nothing arrived before the timeout.
        Assert.Equal(-1, Port.Read(port, ref buf, 100));
        Port.Close(port);
        Canlib.canClose(node);
    }

    [Fact]
    public void PortDriverGarberio_keeps_the_order_of_reply_frames_sent_back_to_back()
    {
        int node = Canlib.canOpenChannel(8, 0);
        Canlib.canBusOn(node);
        int port = Port.Open(typeof(PortDriverGarberio), "8-5", 100);
        // Byte i holds frame number i / 7 (wrapping at 256), so a frame out of order changes the
        // data.
        var reply = Enumerable.Range(0, 700_000).Select(i => (byte)(i / 7)).ToArray(); // 100000 frames, numbered
        Canlib.canWrite(node, 0x385, new byte[] { 1 }.Concat(BitConverter.GetBytes(reply.Length)).Concat(new byte[3]).ToArray(), 8, 0);
        // Sent back to back with no pause, unlike Send.
        foreach (var chunk in reply.Chunk(7))
            Canlib.canWrite(node, 0x385, new byte[] { 2 }.Concat(chunk).ToArray(), 8, 0);
        var buf = new byte[reply.Length];
        Assert.Equal(reply.Length, Port.Read(port, ref buf, 5000));
        Assert.Equal(reply, buf);
        Port.Close(port);
        Canlib.canClose(node);
    }

    [Theory]
    [InlineData("5")]
    [InlineData("0-5-1")]
    [InlineData("a-1")]
    public void PortDriverGarberio_rejects_addresses_other_than_channel_dash_node(string address)
    {
        Assert.Throws<ArgumentException>(() => Port.Open(typeof(PortDriverGarberio), address, 100));
    }
}
