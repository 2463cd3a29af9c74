/*
 * Exercises the DMX output path. DmxUniverseBuffers merges "universe:address" channel values into
 * per-universe slot arrays. DmxPacketBuilder wraps a universe's slots in an E1.31 (sACN) packet or
 * a USB serial frame, and parses E1.31 packets back. SacnReceiver listens on the sACN port and
 * raises only data packets for the universes it was started with. DmxLiveOverrideService lays
 * manual channel values over a cue state. Packet fixes source name, priority and sequence, so only
 * universe and slots vary between test packets.
 */
using System.Net;
using System.Net.Sockets;
using CueDirector.Services;

namespace CueDirector.Tests;

public class DmxOutputTests
{
    private static readonly byte[] Cid = new byte[16];

    private static byte[] Packet(int universe, byte[] dmx) =>
        DmxPacketBuilder.BuildE131(Cid, "Test", 100, 1, universe, dmx);

    [Fact]
    public void StateSplitOverTwoUniverses_LandsInEachUniversePacket()
    {
        var buffers = new DmxUniverseBuffers();
        // Addresses run 1–512, so 1:001 lands in slot 0 of universe 1 and 2:512 in slot 511 of
        // universe 2.
        buffers.Merge(new() { ["1:001"] = 10, ["2:512"] = 20, ["1:003"] = 30 });
        buffers.Merge(new() { ["1:003"] = 31 });   // a partial state keeps the other channels

        // The universe in each packet comes from the Packet argument (7 and 8), not from the
        // buffer it was filled from.
        Assert.True(DmxPacketBuilder.TryParseE131(Packet(7, buffers.Get(1)), out int u1, out var dmx1));
        Assert.True(DmxPacketBuilder.TryParseE131(Packet(8, buffers.Get(2)), out int u2, out var dmx2));
        Assert.Equal((7, 8), (u1, u2));
        Assert.Equal(new byte[] { 10, 0, 31 }, dmx1[..3]);
        Assert.Equal(0, dmx1[511]);
        Assert.Equal(20, dmx2[511]);
        Assert.Equal(0, dmx2[0]);

        buffers.Clear();
        Assert.All(buffers.Get(1), b => Assert.Equal(0, b));
    }

    [Fact]
    public void MalformedKeysAndAddressesOutside1To512_AreSkipped()
    {
        var buffers = new DmxUniverseBuffers();
        // Each key breaks one rule: address 0, address 513, a non-numeric universe, no colon, and
        // two colons; none may reach universe 1.
        buffers.Merge(new() { ["1:000"] = 1, ["1:513"] = 1, ["x:001"] = 1, ["1"] = 1, ["1:2:3"] = 1 });
        Assert.All(buffers.Get(1), b => Assert.Equal(0, b));
    }

    [Fact]
    public void E131Packet_HasTheE131Header()
    {
        var p = DmxPacketBuilder.BuildE131(Cid, "CueDirector", 150, 9, 0x0102, new byte[512]);
        // 638 bytes is 125 bytes of headers, the start code at offset 125, then 512 slots from
        // offset 126.
        Assert.Equal(638, p.Length);
        Assert.Equal("ASC-E1.17", System.Text.Encoding.ASCII.GetString(p, 4, 9));
        // Each PDU length word carries flags 0x7 in its top four bits: 0x726E is length 0x26E =
        // 622, which is 638 less the 16 bytes before the root PDU.
        Assert.Equal(new byte[] { 0x72, 0x6E }, p[16..18]);   // root flags + length 622
        Assert.Equal(new byte[] { 0x72, 0x58 }, p[38..40]);   // framing flags + length 600
        Assert.Equal(new byte[] { 0x72, 0x0B }, p[115..117]); // DMP flags + length 523
        Assert.Equal("CueDirector", System.Text.Encoding.UTF8.GetString(p, 44, 11));
        // Offsets 108, 111 and 113–114 hold priority, sequence and the universe big-endian, so
        // 0x0102 appears as 1 then 2.
        Assert.Equal((150, 9, 1, 2), (p[108], p[111], p[113], p[114]));
        // The multicast group is 239.255 followed by the universe's high and low bytes.
        Assert.Equal(IPAddress.Parse("239.255.1.2"), DmxPacketBuilder.SacnMulticastAddress(0x0102));
    }

    [Fact]
    public void ShortPacket_IsZeroPadded_AndNonDataPacketsAreIgnored()
    {
        var dmx = new byte[512];
        dmx[0] = 5; dmx[3] = 9;
        var p = Packet(3, dmx);
        p[124] = 4;                                      // start code + 3 slots
        // Only 129 bytes are passed (headers, start code, 3 slots). The result is padded to 512,
        // so slot 3, which held 9 in the full packet, reads 0.
        Assert.True(DmxPacketBuilder.TryParseE131(p.AsSpan(0, 129), out _, out var got));
        Assert.Equal(512, got.Length);
        Assert.Equal(5, got[0]);
        Assert.Equal(0, got[3]);

        var priority = Packet(3, dmx);
        priority[125] = 0xDD;                            // per-channel priority start code
        Assert.False(DmxPacketBuilder.TryParseE131(priority, out _, out _));
        var sync = Packet(3, dmx);
        sync[21] = 0x08;                                 // root vector: sync packet
        Assert.False(DmxPacketBuilder.TryParseE131(sync, out _, out _));
        // A 100-byte packet stops before the slot data and must be rejected.
        Assert.False(DmxPacketBuilder.TryParseE131(p.AsSpan(0, 100), out _, out _));
    }

    [Fact]
    public async Task Receiver_RaisesOnlyDataPacketsOfItsUniverses_OverLoopback()
    {
        var receiver = new SacnReceiver();
        var got = new TaskCompletionSource<(int, byte[])>();
        receiver.DataReceived += (u, d) => got.TrySetResult((u, d));
        receiver.Start([4, 5], null);
        try
        {
            var dmx = new byte[512];
            dmx[0] = 1; dmx[511] = 42;
            var priority = Packet(5, dmx);
            priority[125] = 0xDD;
            using var sender = new UdpClient();
            var target = new IPEndPoint(IPAddress.Loopback, DmxPacketBuilder.SacnPort);
            // Order matters: a priority packet for watched universe 5, a data packet for unwatched
            // universe 6, then the real data. TrySetResult keeps only the first event, so
            // receiving 5 with data proves the first two raised nothing.
            foreach (var p in new[] { priority, Packet(6, dmx), Packet(5, dmx) })
                await sender.SendAsync(p, p.Length, target);

            // The timeout turns a missing event into a failure instead of a hung test.
            var (universe, slots) = await got.Task.WaitAsync(TimeSpan.FromSeconds(5));
            Assert.Equal(5, universe);
            Assert.Equal(512, slots.Length);
            Assert.Equal((1, 42), (slots[0], slots[511]));
        }
        finally
        {
            receiver.Stop();
            // A second Stop must not throw.
            receiver.Stop();
        }
    }

    [Fact]
    public void Override_WinsOverCueState_UntilClearAll()
    {
        var overrides = new DmxLiveOverrideService();
        int changed = 0;
        overrides.Changed += () => changed++;
        var cue = new Dictionary<string, byte> { ["1:001"] = 100, ["1:002"] = 50 };

        overrides.Set("1:001", 255);
        overrides.Set("1:009", 80);
        // ApplyTo returns a new dictionary: override values win per key, and keys only an override
        // sets are added.
        var live = overrides.ApplyTo(cue);
        Assert.Equal((255, 50, 80), (live["1:001"], live["1:002"], live["1:009"]));
        Assert.Equal(100, cue["1:001"]);                 // the cue state itself is untouched

        overrides.ClearAll();
        var cleared = overrides.ApplyTo(cue);
        Assert.Equal((100, 50), (cleared["1:001"], cleared["1:002"]));
        Assert.Equal(0, cleared["1:009"]);               // a channel only the override lit goes dark
        // That zero appears once only: the next ApplyTo leaves the key out.
        Assert.False(overrides.ApplyTo(cue).ContainsKey("1:009"));
        // Two Sets and one ClearAll each raise Changed once.
        Assert.Equal(3, changed);
    }

    [Fact]
    public void UsbProFrame_IsLabel6WithStartCodeAnd512Slots()
    {
        var dmx = new byte[512];
        dmx[0] = 11; dmx[511] = 22;
        var f = DmxPacketBuilder.BuildUsbProDmx(dmx);
        Assert.Equal(518, f.Length);
        // 0x7E start, label 6, then a little-endian length of 0x0201 = 513 (start code plus 512
        // slots), then start code 0. With the closing 0xE7 this gives 1 + 1 + 2 + 513 + 1 = 518
        // bytes.
        Assert.Equal(new byte[] { 0x7E, 0x06, 0x01, 0x02, 0x00, 11 }, f[..6]);
        Assert.Equal((22, 0xE7), (f[516], f[517]));
    }
}
