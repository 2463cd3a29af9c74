using System.Net;
using System.Net.Sockets;
using System.Text;
using CueDirector.Models;

namespace CueDirector.Services;

/// <summary>
/// Per-strand sACN multicast output. Each strand's <c>Universes</c> lists the DMX universes it
/// spans, in order; <see cref="SendStrand"/> splits the rendered <c>byte[]</c> into 512-byte
/// chunks and sends each chunk on its matching universe socket (pixels packed sequentially
/// across universes — no alignment at pixel boundaries).
/// </summary>
public sealed class PixelSacnOutputService : IDisposable
{
    /// <summary>One universe's worth of outgoing socket + target endpoint. Kept as a small record
    /// so the per-strand list is straightforward to iterate during broadcast.</summary>
    private sealed record UniverseSocket(ushort SacnUniverse, IPEndPoint Target, UdpClient Socket);

    /// <summary>
    /// 5568 is the UDP port defined for sACN (E1.31).
    /// </summary>
    private const int SacnPort = 5568;
    private static readonly byte[] AcnPacketIdentifier = Encoding.ASCII.GetBytes("ASC-E1.17\0\0\0");

    /// <summary>
    /// One CID per service instance, so receivers see a new source each time the service is
    /// created.
    /// </summary>
    private readonly Guid _cid = Guid.NewGuid();
    private readonly string _sourceName = "CueDirector Pixels";
    private readonly Dictionary<Guid, List<UniverseSocket?>> _strandSockets = new();
    /// <summary>
    /// A single counter shared by every universe and strand. It advances once per packet and wraps
    /// from 255 to 0.
    /// </summary>
    private byte _seq;

    /// <summary>
    /// (Re)build per-strand multicast sockets.
    /// Strands without a parseable NIC IP get no sockets and silently no-op on
    /// <see cref="SendStrand"/> / <see cref="BlackoutStrand"/>.
    /// </summary>
    public void Configure(IEnumerable<PixelStrand> strands)
    {
        // Every existing socket is closed first, so strands missing from the new list stop
        // sending.
        DisposeAll();
        foreach (var strand in strands)
        {
            if (!IPAddress.TryParse(strand.NetworkAdapterIp?.Trim(), out var localNic)) continue;

            // A universe whose socket fails keeps its slot (null), so each later chunk stays on its own universe.
            var sockets = new List<UniverseSocket?>();
            foreach (var universeNum in strand.Universes)
            {
                sockets.Add(BuildUniverseSocket(universeNum, localNic));
            }

            // Strands where every universe failed are not registered and later send nothing.
            if (sockets.Any(s => s != null)) _strandSockets[strand.Id] = sockets;
        }
    }

    /// <summary>Send a rendered DMX buffer for a strand, splitting it across the strand's
    /// universes in 512-byte chunks. The buffer is laid out as consecutive RGB triples (or
    /// RGBW quads once the renderer supports W) starting from pixel 0 at DMX address 1 of the
    /// first universe. Trailing partial universe is zero-padded.</summary>
    public void SendStrand(Guid strandId, byte[] channelBuffer)
    {
        // License gate: no UDP output without a valid license (rendering still happens
        // upstream, only the wire is suppressed).
        if (!App.Current.IsLicensed) return;
        if (!_strandSockets.TryGetValue(strandId, out var sockets)) return;
        const int universeMax = 512;
        // The socket count, not the buffer length, sets how many universes go out. For example,
        // 200 RGB pixels (600 bytes) over two universes send 512 bytes, then 88 bytes followed by
        // 424 zeros. Bytes beyond the last universe are dropped.
        for (int u = 0; u < sockets.Count; u++)
        {
            var dmx = new byte[universeMax];
            int startIdx = u * universeMax;
            int remaining = Math.Clamp(channelBuffer.Length - startIdx, 0, universeMax);
            if (remaining > 0) Array.Copy(channelBuffer, startIdx, dmx, 0, remaining);
            SendUniverse(sockets[u], dmx);
        }
    }

    /// <summary>Send an all-zeros frame on every universe in the strand. Used by fade-out and
    /// when a strand has no look. Same license gate as <see cref="SendStrand"/>.</summary>
    public void BlackoutStrand(Guid strandId)
    {
        if (!App.Current.IsLicensed) return;
        if (!_strandSockets.TryGetValue(strandId, out var sockets)) return;
        var zeros = new byte[512];
        foreach (var s in sockets) SendUniverse(s, zeros);
    }

    // ---- internals ----

    private static UniverseSocket? BuildUniverseSocket(int universeNum, IPAddress localNic)
    {
        // 1–63999 is the valid sACN universe range. Out-of-range numbers keep a null slot.
        if (universeNum < 1 || universeNum > 63999) return null;
        UdpClient? sock = null;
        try
        {
            // Universe 300 maps to group 239.255.1.44.
            byte hi = (byte)(universeNum >> 8);
            byte lo = (byte)(universeNum & 0xFF);
            var multicast = new IPAddress(new byte[] { 239, 255, hi, lo });
            var target = new IPEndPoint(multicast, SacnPort);

            sock = new UdpClient(new IPEndPoint(localNic, 0));
            // TTL 1 keeps the multicast traffic on the local subnet.
            sock.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 1);
            sock.JoinMulticastGroup(multicast, localNic);
            // Outgoing multicast leaves through the chosen NIC, not the system's default route.
            sock.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface,
                localNic.GetAddressBytes());

            return new UniverseSocket((ushort)universeNum, target, sock);
        }
        catch
        {
            sock?.Dispose();
            return null;
        }
    }

    private void SendUniverse(UniverseSocket? cfg, byte[] dmx512)
    {
        if (cfg == null) return;
        var packet = BuildPacket(cfg.SacnUniverse, dmx512, _seq++);
        // The send is not awaited, so the caller is not held up. Only exceptions thrown while
        // starting the send are caught here.
        try { cfg.Socket.SendAsync(packet, packet.Length, cfg.Target); }
        catch { }
    }

    /// <summary>ACN/E1.31 data packet layout: root layer, framing layer, DMP layer with the
    /// null start code followed by 512 DMX slots.</summary>
    private byte[] BuildPacket(ushort universe, byte[] dmx512, byte seqNum)
    {
        // 638 bytes: a 126-byte header followed by 512 DMX slots.
        var p = new byte[638];
        int o = 0;

        p[o++] = 0x00; p[o++] = 0x10;
        p[o++] = 0x00; p[o++] = 0x00;
        foreach (var b in AcnPacketIdentifier) p[o++] = b;
        // Flags 0x7 plus root PDU length 0x26E = 622, counted from offset 16 to the end.
        p[o++] = 0x72; p[o++] = 0x6E;
        p[o++] = 0x00; p[o++] = 0x00; p[o++] = 0x00; p[o++] = 0x04;
        foreach (var b in _cid.ToByteArray()) p[o++] = b;

        // Flags 0x7 plus framing PDU length 0x258 = 600, counted from offset 38.
        p[o++] = 0x72; p[o++] = 0x58;
        p[o++] = 0x00; p[o++] = 0x00; p[o++] = 0x00; p[o++] = 0x02;
        var nameBytes = Encoding.UTF8.GetBytes(_sourceName);
        // The name field is 64 bytes. Copying at most 63 keeps a null terminator.
        Array.Copy(nameBytes, 0, p, o, Math.Min(nameBytes.Length, 63));
        o += 64;

        // Priority 100, followed by sync address 0.
        p[o++] = 100;
        p[o++] = 0x00; p[o++] = 0x00;
        p[o++] = seqNum;
        p[o++] = 0x00;
        p[o++] = (byte)(universe >> 8);
        p[o++] = (byte)(universe & 0xFF);

        // DMP PDU length 0x20B = 523, counted from offset 115. The property count 0x0201 = 513
        // covers the start code and 512 slots.
        p[o++] = 0x72; p[o++] = 0x0B;
        p[o++] = 0x02; p[o++] = 0xA1;
        p[o++] = 0x00; p[o++] = 0x00; p[o++] = 0x00; p[o++] = 0x01;
        p[o++] = 0x02; p[o++] = 0x01;
        p[o++] = 0x00;

        Array.Copy(dmx512, 0, p, o, 512);
        return p;
    }

    private void DisposeAll()
    {
        foreach (var sockets in _strandSockets.Values)
            foreach (var s in sockets) s?.Socket.Dispose();
        _strandSockets.Clear();
    }

    public void Dispose() => DisposeAll();
}
