using System.Buffers;
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;

namespace CueDirector.Services;

/// <summary>
/// Query and control a PTZ camera's VISCA motion system over the network.
///
/// Transport: VISCA over IP (UDP or TCP), default port 5678; UDP packets are sent
/// raw or wrapped in an 8-byte header (type, length, sequence number).
/// Absolute positioning: command 81 01 06 02 VV WW 0p 0p 0p 0p 0t 0t 0t 0t FF.
/// </summary>
public static class ViscaService
{
    public const int DefaultPort = 5678;

    // Fallback ports to try if 5678 is unresponsive (some VISCA-over-IP devices
    // use 52381 or 1259 depending on firmware version)
    private static readonly int[] FallbackPorts = [5678, 52381, 1259];

    // ── High-level query ──

    /// <summary>
    /// Query current pan/tilt/zoom from the camera.
    /// Returns the values as a 12-char hex string: PPPP,TTTT,ZZZZ
    /// or null if the query fails or the camera doesn't support inquiry.
    /// </summary>
    public static async Task<string?> QueryPositionStringAsync(string ip, int port = DefaultPort)
    {
        // Zoom is queried only after pan/tilt succeeds, and either failing gives null. Example:
        // pan 0x0FA0, tilt 0x0120, zoom 0x4000 gives "0FA0,0120,4000".
        var ptResult = await QueryPanTiltAsync(ip, port);
        if (ptResult == null) return null;

        var zoomResult = await QueryZoomAsync(ip, port);
        if (zoomResult == null) return null;

        // X4 pads each value to four hex digits, so the string is always 14 characters including
        // commas.
        return $"{ptResult.Value.pan:X4},{ptResult.Value.tilt:X4},{zoomResult.Value:X4}";
    }

    /// <summary>
    /// Diagnostic version — returns (positionString, diagnostics).
    /// Positions are 12-char hex "PPPP,TTTT,ZZZZ" or null on failure.
    /// Diagnostics contain every attempted transport + raw bytes so the
    /// user (or bug reporter) can see exactly what the camera returned.
    /// </summary>
    public static async Task<(string? position, string diagnostics)> QueryPositionDiagnosticAsync(
        string ip, int port = DefaultPort)
    {
        var diag = new System.Text.StringBuilder();

        byte[] ptResponse = await SendInquiryDiagnosticAsync(
            ip, port,
            [0x81, 0x09, 0x06, 0x12, 0xFF],
            "PanTilt", diag);

        ushort pan = 0, tilt = 0;
        bool ptOk = false;

        // The length checks guarantee that index 9 (pan/tilt) and index 5 (zoom) exist before
        // decoding.
        if (ptResponse != null && ptResponse.Length >= 11 && ptResponse[1] == 0x50)
        {
            pan  = (ushort)((ptResponse[2] << 12) | (ptResponse[3] << 8) |
                            (ptResponse[4] << 4)  | ptResponse[5]);
            tilt = (ushort)((ptResponse[6] << 12) | (ptResponse[7] << 8) |
                            (ptResponse[8] << 4)  | ptResponse[9]);
            ptOk = true;
            diag.AppendLine($"  PanTilt OK: pan=0x{pan:X4} tilt=0x{tilt:X4}");
        }
        else if (ptResponse != null)
        {
            diag.AppendLine($"  PanTilt unexpected reply: [{string.Join(" ", ptResponse.Select(b => b.ToString("X2")))}]");
        }

        // Zoom is queried only once pan/tilt succeeded, so a failed pan/tilt leaves no zoom lines
        // in the diagnostics.
        if (!ptOk) return (null, diag.ToString());

        byte[] zResponse = await SendInquiryDiagnosticAsync(
            ip, port,
            [0x81, 0x09, 0x04, 0x47, 0xFF],
            "Zoom", diag);

        if (zResponse != null && zResponse.Length >= 7 && zResponse[1] == 0x50)
        {
            ushort zoom = (ushort)((zResponse[2] << 12) | (zResponse[3] << 8) |
                                   (zResponse[4] << 4)  | zResponse[5]);
            diag.AppendLine($"  Zoom OK: 0x{zoom:X4}");
            return ($"{pan:X4},{tilt:X4},{zoom:X4}", diag.ToString());
        }

        if (zResponse != null)
        {
            diag.AppendLine($"  Zoom unexpected reply: [{string.Join(" ", zResponse.Select(b => b.ToString("X2")))}]");
        }

        return (null, diag.ToString());
    }

    /// <summary>
    /// Same as SendInquiryAsync but collects detailed diagnostics about what
    /// was tried and what the camera returned.
    /// </summary>
    private static async Task<byte[]?> SendInquiryDiagnosticAsync(
        string ip, int port, byte[] viscaPayload, string label,
        System.Text.StringBuilder diag)
    {
        // UDP raw
        var (raw, err) = await TryUdpInquiryDiag(ip, port, viscaPayload);
        // The order here is raw UDP, 0x0110, 0x0100, then TCP, matching SendInquiryAsync. Keep the
        // two in step so the diagnostics describe the transports the normal query uses.
        if (raw != null) { diag.AppendLine($"  {label}: UDP/raw OK"); return raw; }
        diag.AppendLine($"  {label}: UDP/raw → {err}");

        // UDP with 0x0110
        var (raw110, err110) = await TryUdpInquiryDiag(ip, port, WrapPacket(viscaPayload, 0x0110));
        if (raw110 != null) { diag.AppendLine($"  {label}: UDP/0x0110 OK"); return raw110; }
        diag.AppendLine($"  {label}: UDP/0x0110 → {err110}");

        // UDP with 0x0100
        var (raw100, err100) = await TryUdpInquiryDiag(ip, port, WrapPacket(viscaPayload, 0x0100));
        if (raw100 != null) { diag.AppendLine($"  {label}: UDP/0x0100 OK"); return raw100; }
        diag.AppendLine($"  {label}: UDP/0x0100 → {err100}");

        // TCP
        var (tcpRaw, errTcp) = await TryTcpInquiryDiag(ip, port, viscaPayload);
        if (tcpRaw != null) { diag.AppendLine($"  {label}: TCP OK"); return tcpRaw; }
        diag.AppendLine($"  {label}: TCP → {errTcp}");

        return null;
    }

    private static async Task<(byte[]? response, string error)> TryUdpInquiryDiag(
        string ip, int port, byte[] packet)
    {
        try
        {
            using var udp = new UdpClient();
            // IPAddress.Parse accepts only literal addresses. A hostname throws here and is
            // reported through the general catch.
            var ep = new IPEndPoint(IPAddress.Parse(ip), port);
            await udp.SendAsync(packet, packet.Length, ep);

            udp.Client.ReceiveTimeout = 1000;
            var remote = new IPEndPoint(IPAddress.Any, 0);
            for (int attempt = 0; attempt < 3; attempt++)
            {
                byte[] raw;
                try
                {
                    raw = udp.Receive(ref remote);
                }
                catch (SocketException sockEx)
                {
                    return (null, $"recv timeout ({sockEx.SocketErrorCode})");
                }

                // This uses the same skip rule as TryUdpInquiry. A timeout returns at once, so
                // later attempts only happen after short packets.
                var vp = ExtractVisca(raw);
                if (vp.Length > 3) return (vp, "");
            }

            return (null, "only ACK packets received (no inquiry reply)");
        }
        catch (SocketException sockEx)
        {
            return (null, $"socket: {sockEx.SocketErrorCode}");
        }
        catch (Exception ex)
        {
            return (null, $"{ex.GetType().Name}: {ex.Message}");
        }
    }

    private static async Task<(byte[]? response, string error)> TryTcpInquiryDiag(
        string ip, int port, byte[] viscaPayload)
    {
        try
        {
            using var tcp = new TcpClient();
            tcp.SendTimeout = 1500;
            tcp.ReceiveTimeout = 1500;
            // The 2 s budget covers the connect. CancelAfter below restarts the timer so the reply
            // reads get their own 1.5 s.
            using var cts = new CancellationTokenSource(2000);
            await tcp.ConnectAsync(IPAddress.Parse(ip), port, cts.Token);
            cts.CancelAfter(1500); // the reply reads too: async reads ignore ReceiveTimeout

            var stream = tcp.GetStream();
            await stream.WriteAsync(viscaPayload);
            await stream.FlushAsync();

            var buf = new byte[64];
            int total = 0;
            int r = await stream.ReadAsync(buf.AsMemory(0, buf.Length), cts.Token);
            if (r == 0) return (null, "TCP connected but 0 bytes received");
            total = r;

            var reply = FindInquiryReply(buf, total);
            if (reply != null) return (reply, "");

            // A first read of 4 bytes or fewer is treated as a lone ACK, so one more read fills
            // the rest of the buffer. Errors there fall through to the byte dump rather than the
            // timeout message.
            if (total <= 4)
            {
                try
                {
                    var r2 = await stream.ReadAsync(buf.AsMemory(total, buf.Length - total), cts.Token);
                    if (r2 > 0)
                    {
                        total += r2;
                        reply = FindInquiryReply(buf, total);
                        if (reply != null) return (reply, "");
                    }
                }
                catch { }
            }

            return (null, $"got {total} bytes but no inquiry reply: [{string.Join(" ", buf.Take(total).Select(b => b.ToString("X2")))}]");
        }
        catch (OperationCanceledException)
        {
            return (null, "TCP timeout (connect or reply)");
        }
        catch (SocketException sockEx)
        {
            return (null, $"TCP socket: {sockEx.SocketErrorCode} — {sockEx.Message}");
        }
        catch (Exception ex)
        {
            return (null, $"TCP {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// Parse a 12-character hex position string into pan, tilt, zoom values.
    /// Returns false if the string is malformed.
    /// </summary>
    public static bool TryParsePosition(string value, out ushort pan, out ushort tilt, out ushort zoom)
    {
        pan = tilt = zoom = 0;
        // This reverses the string built by the query methods. A null value throws. Part counts
        // other than three, or a part that is empty, not hex, or above FFFF, return false. In that
        // case pan or tilt may keep values parsed before the failing part, while zoom stays 0.
        var parts = value.Split(',');
        if (parts.Length != 3) return false;
        return ushort.TryParse(parts[0], System.Globalization.NumberStyles.HexNumber, null, out pan) &&
               ushort.TryParse(parts[1], System.Globalization.NumberStyles.HexNumber, null, out tilt) &&
               ushort.TryParse(parts[2], System.Globalization.NumberStyles.HexNumber, null, out zoom);
    }

    // ── Query pan/tilt ──

    public static async Task<(ushort pan, ushort tilt)?> QueryPanTiltAsync(string ip, int port = DefaultPort)
    {
        var response = await SendInquiryAsync(ip, port, [0x81, 0x09, 0x06, 0x12, 0xFF]);

        // Response: y0 50 0p 0p 0p 0p 0t 0t 0t 0t FF
        if (response != null && response.Length >= 11 && response[1] == 0x50)
        {
            // Each reply byte carries one nibble, high nibble first. Example: 00 0F 0A 00 gives
            // pan 0x0FA0.
            ushort pan  = (ushort)((response[2] << 12) | (response[3] << 8) | (response[4] << 4) | response[5]);
            ushort tilt = (ushort)((response[6] << 12) | (response[7] << 8) | (response[8] << 4) | response[9]);
            return (pan, tilt);
        }

        return null;
    }

    // ── Query zoom ──

    public static async Task<ushort?> QueryZoomAsync(string ip, int port = DefaultPort)
    {
        var response = await SendInquiryAsync(ip, port, [0x81, 0x09, 0x04, 0x47, 0xFF]);

        // Response: y0 50 0p 0p 0p 0p FF
        if (response != null && response.Length >= 7 && response[1] == 0x50)
        {
            return (ushort)((response[2] << 12) | (response[3] << 8) | (response[4] << 4) | response[5]);
        }

        return null;
    }

    // ── Absolute move ──

    /// <summary>
    /// Absolute pan/tilt move. Speeds are clamped to 1–24 for pan and 1–20 for tilt
    /// (default 12).
    /// </summary>
    public static async Task<bool> AbsoluteMoveAsync(string ip, ushort pan, ushort tilt,
        byte panSpeed = 12, byte tiltSpeed = 12, int port = DefaultPort)
    {
        // Out-of-range speeds are clamped rather than rejected. Example: 0 becomes 1, and 30
        // becomes 24 for pan and 20 for tilt.
        byte pp = Math.Clamp(panSpeed,  (byte)1, (byte)24);
        byte tp = Math.Clamp(tiltSpeed, (byte)1, (byte)20);

        // Positions go out one nibble per byte, high nibble first, so pan 0x1234 becomes 01 02 03
        // 04.
        var payload = new byte[]
        {
            0x81, 0x01, 0x06, 0x02,
            pp, tp,
            (byte)((pan  >> 12) & 0x0F), (byte)((pan  >> 8) & 0x0F),
            (byte)((pan  >>  4) & 0x0F), (byte)( pan        & 0x0F),
            (byte)((tilt >> 12) & 0x0F), (byte)((tilt >> 8) & 0x0F),
            (byte)((tilt >>  4) & 0x0F), (byte)( tilt       & 0x0F),
            0xFF
        };

        return await SendCommandAsync(ip, port, payload);
    }

    /// <summary>
    /// Zoom-to-position move. Command 81 01 04 47 0p 0p 0p 0p FF.
    /// Same send semantics as pan/tilt.
    /// </summary>
    public static async Task<bool> DirectZoomAsync(string ip, ushort zoom, int port = DefaultPort)
    {
        var payload = new byte[]
        {
            0x81, 0x01, 0x04, 0x47,
            (byte)((zoom >> 12) & 0x0F), (byte)((zoom >> 8) & 0x0F),
            (byte)((zoom >>  4) & 0x0F), (byte)( zoom       & 0x0F),
            0xFF
        };

        return await SendCommandAsync(ip, port, payload);
    }

    // ── Core send ──

    /// <summary>
    /// Send a control command over VISCA-over-IP: raw UDP first, then UDP with
    /// packet type 0x0100, then raw TCP. A UDP try counts only when an ACK (whose
    /// content is ignored) comes back within a brief wait.
    /// </summary>
    static async Task<bool> SendCommandAsync(string ip, int port, byte[] viscaPayload)
    {
        // --- Raw VISCA over UDP ---
        try
        {
            using var udp = new UdpClient();
            var ep = new IPEndPoint(IPAddress.Parse(ip), port);
            await udp.SendAsync(viscaPayload, viscaPayload.Length, ep);

            // Short (300 ms) check for any immediate ACK; without one, try the next transport.
            try
            {
                // Any datagram within 300 ms counts as success, whatever its content. A timeout, a
                // send error or an unparsable ip falls through to the next transport.
                udp.Client.ReceiveTimeout = 300;
                var remote = new IPEndPoint(IPAddress.Any, 0);
                udp.Receive(ref remote); // ignore ACK — we're commanding, not coresponding
                return true;
            }
            catch { }
        }
        catch { }

        // --- VISCA-over-IP UDP packet type 0x0100 (standard) ---
        try
        {
            using var udp = new UdpClient();
            var ep = new IPEndPoint(IPAddress.Parse(ip), port);
            // Commands try only type 0x0100 here, while inquiries also try 0x0110.
            var packet = WrapPacket(viscaPayload, 0x0100);
            await udp.SendAsync(packet, packet.Length, ep);
            try
            {
                udp.Client.ReceiveTimeout = 300;
                var remote = new IPEndPoint(IPAddress.Any, 0);
                udp.Receive(ref remote);
                return true;
            }
            catch { }
        }
        catch { }

        // --- Fallback: raw TCP ---
        return await SendCommandTcpAsync(ip, port, viscaPayload);
    }

    static async Task<bool> SendCommandTcpAsync(string ip, int port, byte[] viscaPayload)
    {
        try
        {
            using var tcp = new TcpClient();
            tcp.SendTimeout = 1000;
            tcp.ReceiveTimeout = 1000;
            await tcp.ConnectAsync(IPAddress.Parse(ip), port);
            var stream = tcp.GetStream();
            await stream.WriteAsync(viscaPayload);
            await stream.FlushAsync();
            // Read ACK (30 41 FF) without blocking indefinitely (async reads ignore ReceiveTimeout)
            try
            {
                var buf = new byte[64];
                using var cts = new CancellationTokenSource(1000);
                await stream.ReadAsync(buf.AsMemory(0, buf.Length), cts.Token);
            }
            catch { }
            // true means the payload was written; the ACK read's outcome is never checked, so a
            // missing or error reply still returns true. Only connect or write failures, or an ip
            // that is not a literal address, return false.
            return true;
        }
        catch
        {
            return false;
        }
    }

    // ── Core send+receive for inquiries ──

    private static async Task<byte[]?> SendInquiryAsync(string ip, int port, byte[] viscaPayload)
    {
        // 1. Try UDP (raw, then wrapped packet types)
        var udp = await SendInquiryUdpAsync(ip, port, viscaPayload);
        if (udp != null) return udp;

        // 2. Fall back to TCP
        return await SendInquiryTcpAsync(ip, port, viscaPayload);
    }

    /// <summary>
    /// Each UDP try opens a fresh socket, so a late reply to an earlier try is never read by a
    /// later one.
    /// </summary>
    private static async Task<byte[]?> SendInquiryUdpAsync(string ip, int port, byte[] viscaPayload)
    {
        var result = await TryUdpInquiry(ip, port, viscaPayload);
        if (result != null) return result;

        // Some cameras use type 0x0110 (command type) for inquiries
        var result110 = await TryUdpInquiry(ip, port, WrapPacket(viscaPayload, 0x0110));
        if (result110 != null) return result110;

        return await TryUdpInquiry(ip, port, WrapPacket(viscaPayload, 0x0100));
    }

    private static async Task<byte[]?> TryUdpInquiry(string ip, int port, byte[] packet)
    {
        try
        {
            using var udp = new UdpClient();
            var ep = new IPEndPoint(IPAddress.Parse(ip), port);
            await udp.SendAsync(packet, packet.Length, ep);

            udp.Client.ReceiveTimeout = 1000;
            var remote = new IPEndPoint(IPAddress.Any, 0);
            // Up to three datagrams are read, each waiting up to 1 s. Packets of 3 bytes or fewer,
            // such as an ACK, are skipped so a longer inquiry reply can still arrive. The first
            // receive failure ends this try with null.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                byte[] raw;
                try { raw = udp.Receive(ref remote); }
                catch { return null; }

                var vp = ExtractVisca(raw);
                if (vp.Length > 3) return vp;
            }
        }
        catch { }
        return null;
    }

    private static async Task<byte[]?> SendInquiryTcpAsync(string ip, int port, byte[] viscaPayload)
    {
        try
        {
            using var tcp = new TcpClient();
            tcp.SendTimeout = 1500;
            tcp.ReceiveTimeout = 1500;
            await tcp.ConnectAsync(IPAddress.Parse(ip), port);
            var stream = tcp.GetStream();
            await stream.WriteAsync(viscaPayload);
            await stream.FlushAsync();
            // The token is created after the write, so it bounds only the reads; the connect has
            // no token.
            using var cts = new CancellationTokenSource(1500); // async reads ignore ReceiveTimeout

            var buf = new byte[64];
            int total = 0;
            int r = await stream.ReadAsync(buf.AsMemory(0, buf.Length), cts.Token);
            if (r == 0) return null;
            total = r;

            // Look for inquiry reply (90 50) in what we already received
            var reply = FindInquiryReply(buf, total);
            if (reply != null) return reply;

            // Only a short packet so far (maybe ACK then reply) — try reading more
            if (total <= 4)
            {
                try
                {
                    var r2 = await stream.ReadAsync(buf.AsMemory(total, buf.Length - total), cts.Token);
                    if (r2 > 0)
                    {
                        total += r2;
                        reply = FindInquiryReply(buf, total);
                        if (reply != null) return reply;
                    }
                }
                catch { }
            }

            // No inquiry reply found — return whatever we got
            var data = new byte[total];
            // The returned bytes may be an ACK or an error packet. Callers reject them through
            // their length and [1] == 0x50 checks.
            Array.Copy(buf, data, total);
            return ExtractVisca(data);
        }
        catch { return null; }
    }

    /// <summary>
    /// Search a raw buffer for the first inquiry reply (90 50 ...) terminated by FF.
    /// </summary>
    private static byte[]? FindInquiryReply(byte[] data, int length)
    {
        // Stopping at length - 2 keeps i + 1 in bounds and leaves at least one byte after "90 50".
        // The result runs from the 90 through the first FF after it, inclusive. A 90 50 with no
        // later FF is skipped.
        for (int i = 0; i < length - 2; i++)
        {
            if (data[i] == 0x90 && data[i + 1] == 0x50)
            {
                for (int j = i + 2; j < length; j++)
                {
                    if (data[j] == 0xFF)
                    {
                        var result = new byte[j - i + 1];
                        Array.Copy(data, i, result, 0, result.Length);
                        return result;
                    }
                }
            }
        }
        return null;
    }

    // ── VISCA-over-IP framing ──

    private static int _seq;

    /// <summary>
    /// The header is big-endian: type (2 bytes), payload length (2 bytes), then sequence (4 bytes).
    /// Example: a 5-byte inquiry sent as type 0x0100 with sequence 7 becomes 01 00 00 05 00 00 00
    /// 07 followed by the payload.
    /// </summary>
    private static byte[] WrapPacket(byte[] payload, ushort type)
    {
        // The counter is shared by every wrap and incremented atomically, so concurrent callers
        // get distinct sequence numbers.
        int seq = Interlocked.Increment(ref _seq);
        var p = new byte[8 + payload.Length];
        p[0] = (byte)(type >> 8); p[1] = (byte)(type & 0xFF);
        p[2] = (byte)((payload.Length >> 8) & 0xFF); p[3] = (byte)(payload.Length & 0xFF);
        p[4] = (byte)((seq >> 24) & 0xFF); p[5] = (byte)((seq >> 16) & 0xFF);
        p[6] = (byte)((seq >> 8) & 0xFF); p[7] = (byte)(seq & 0xFF);
        Array.Copy(payload, 0, p, 8, payload.Length);
        return p;
    }

    /// <summary>
    /// Only packets that start with 01 11 and are longer than 8 bytes lose their 8-byte header.
    /// Anything else, including other header types, comes back unchanged. A 9-byte 01 11 packet
    /// yields a 1-byte payload.
    /// </summary>
    private static byte[] ExtractVisca(byte[] raw)
    {
        if (raw.Length > 8 && raw[0] == 0x01 && raw[1] == 0x11)
        {
            var visca = new byte[raw.Length - 8];
            Array.Copy(raw, 8, visca, 0, visca.Length);
            return visca;
        }
        return raw;
    }
}
