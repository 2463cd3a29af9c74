using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using CueDirector.Core;
using CueDirector.Services;

namespace CueDirector.Tests;

public class NdiAdapterConfigTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "cd-ndi-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The environment variable is process-wide, so its earlier value is kept here and put back in
    /// Dispose rather than left pointing at a deleted folder.
    /// </summary>
    private readonly string? _oldConfigDir = Environment.GetEnvironmentVariable("NDI_CONFIG_DIR");

    /// <summary>
    /// Set before any test body runs, so every SetAllowedAdapter call in these tests reads and
    /// writes inside _dir.
    /// </summary>
    public NdiAdapterConfigTests() => Environment.SetEnvironmentVariable("NDI_CONFIG_DIR", _dir);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("NDI_CONFIG_DIR", _oldConfigDir);
        // The folder may never have been created, so its existence is checked before deleting it.
        if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
    }

    private string ConfigFile => Path.Combine(_dir, "ndi-config.v1.json");
    private JsonNode Read() => JsonNode.Parse(File.ReadAllText(ConfigFile))!;

    [Fact]
    public void ChosenAdapter_IsWrittenToTheNdiConfig_KeepingItsOtherKeys()
    {
        Directory.CreateDirectory(_dir);
        // Unrelated keys at three levels are seeded so the test can check that only
        // ndi.adapters.allowed changes.
        File.WriteAllText(ConfigFile, """{"ndi":{"machinename":"FOH","adapters":{"allowed":["10.0.0.1"]}},"other":{"x":1}}""");

        // The surrounding spaces check that the address is trimmed before it is stored.
        NdiAdapterConfigService.SetAllowedAdapter(" 192.168.1.20 ");

        var json = Read();
        Assert.Equal("""["192.168.1.20"]""", json["ndi"]!["adapters"]!["allowed"]!.ToJsonString());
        Assert.Equal("FOH", (string?)json["ndi"]!["machinename"]);
        Assert.Equal(1, (int?)json["other"]!["x"]);
    }

    [Fact]
    public void NoConfigYet_IsCreatedInTheConfigDir()
    {
        NdiAdapterConfigService.SetAllowedAdapter("192.168.1.20");

        Assert.Equal("192.168.1.20", (string?)Read()["ndi"]!["adapters"]!["allowed"]![0]);
    }

    [Fact]
    public void Auto_RemovesTheRestriction_AndAnAdaptersObjectLeftEmpty()
    {
        Directory.CreateDirectory(_dir);
        File.WriteAllText(ConfigFile, """{"ndi":{"machinename":"FOH","adapters":{"allowed":["10.0.0.1"],"blocked":["10.0.0.2"]}}}""");

        // An empty string selects automatic adapter choice: "allowed" is removed while the sibling
        // "blocked" list stays.
        NdiAdapterConfigService.SetAllowedAdapter("");
        var ndi = Read()["ndi"]!;
        Assert.Null(ndi["adapters"]!["allowed"]);
        Assert.Equal("10.0.0.2", (string?)ndi["adapters"]!["blocked"]![0]);

        // In the second case "allowed" is the only key, so removing it leaves the adapters object
        // empty, and the object is expected to go too.
        File.WriteAllText(ConfigFile, """{"ndi":{"machinename":"FOH","adapters":{"allowed":["10.0.0.1"]}}}""");
        NdiAdapterConfigService.SetAllowedAdapter("");
        ndi = Read()["ndi"]!;
        Assert.Null(ndi["adapters"]);
        Assert.Equal("FOH", (string?)ndi["machinename"]);
    }
}

public class ViscaTests
{
    /// <summary>A VISCA-over-IP camera on loopback UDP: answers the pan/tilt and zoom inquiries
    /// with its position and records the commands it is sent (if wrappedOnly, only those in the 8-byte header).</summary>
    private sealed class FakeCamera : IDisposable
    {
        /// <summary>
        /// Port 0 lets the OS pick a free loopback port, which Port reads back.
        /// </summary>
        private readonly UdpClient _udp = new(new IPEndPoint(IPAddress.Loopback, 0));
        public int Port => ((IPEndPoint)_udp.Client.LocalEndPoint!).Port;
        public List<byte[]> Commands { get; } = [];
        private volatile bool _closed;

        // Its own thread: the thread pool may be busy with the client's blocking receives.
        public FakeCamera(ushort pan, ushort tilt, ushort zoom, bool wrappedOnly = false) => new Thread(() =>
        {
            var from = new IPEndPoint(IPAddress.Any, 0);
            while (!_closed)
            {
                try
                {
                    var packet = _udp.Receive(ref from);
                    // In wrapped mode a packet must begin with 0x01, and its first 8 bytes are
                    // dropped before matching, so raw VISCA packets get no reply.
                    if (wrappedOnly) { if (packet is not [0x01, ..]) continue; packet = packet[8..]; }
                    // Only command packets (0x81 0x01) are recorded, not inquiries (0x81 0x09), so
                    // Commands[0] is the first move. The lock is needed because the test thread
                    // reads the list.
                    if (packet is [0x81, 0x01, ..]) lock (Commands) Commands.Add(packet);
                    // The pan/tilt inquiry gets pan then tilt as four nibbles each, the zoom
                    // inquiry gets zoom, any command gets an acknowledgement, and anything else
                    // gets no reply.
                    byte[] reply = packet switch
                    {
                        [0x81, 0x09, 0x06, 0x12, 0xFF] => [0x90, 0x50, .. Nibbles(pan), .. Nibbles(tilt), 0xFF],
                        [0x81, 0x09, 0x04, 0x47, 0xFF] => [0x90, 0x50, .. Nibbles(zoom), 0xFF],
                        [0x81, 0x01, ..] => [0x90, 0x41, 0xFF],
                        _ => [],
                    };
                    if (reply.Length > 0) _udp.Send(reply, reply.Length, from);
                }
                catch (Exception) when (_closed) { }
            }
        }) { IsBackground = true }.Start();

        /// <summary>
        /// Splits a 16-bit value into four bytes, high nibble first: 0x1A2B gives 1, 0xA, 2, 0xB.
        /// </summary>
        private static byte[] Nibbles(ushort v) =>
            [(byte)(v >> 12 & 0xF), (byte)(v >> 8 & 0xF), (byte)(v >> 4 & 0xF), (byte)(v & 0xF)];

        /// <summary>
        /// The flag is set before the socket is closed, so the exception that closing causes is
        /// already filtered as expected.
        /// </summary>
        public void Dispose() { _closed = true; _udp.Dispose(); }
    }

    [Fact]
    public async Task HomePosition_ReadFromTheCamera_IsSentBackAsAbsoluteMoveAndZoom()
    {
        using var camera = new FakeCamera(pan: 0x1A2B, tilt: 0xFF3C, zoom: 0x4000);

        // Set Home Position stores the camera's position string …
        var home = await ViscaService.QueryPositionStringAsync("127.0.0.1", camera.Port);
        // Four hex digits per value, uppercase, comma-separated; tilt 0xFF3C keeps its high
        // digits.
        Assert.Equal("1A2B,FF3C,4000", home);

        // … which the cue side parses and sends back as absolute moves.
        Assert.True(ViscaService.TryParsePosition(home!, out var pan, out var tilt, out var zoom));
        await ViscaService.AbsoluteMoveAsync("127.0.0.1", pan, tilt, 12, 12, camera.Port);
        await ViscaService.DirectZoomAsync("127.0.0.1", zoom, camera.Port);

        lock (camera.Commands)
        {
            // Move command: header 81 01 06 02, pan and tilt speeds 12 and 12, pan nibbles 1 A 2
            // B, tilt nibbles F F 3 C, then the FF terminator.
            Assert.Equal(new byte[] { 0x81, 0x01, 0x06, 0x02, 12, 12, 1, 0xA, 2, 0xB, 0xF, 0xF, 3, 0xC, 0xFF }, camera.Commands[0]);
            // Zoom 0x4000 becomes the nibbles 4 0 0 0 after the direct zoom header 81 01 04 47.
            Assert.Equal(new byte[] { 0x81, 0x01, 0x04, 0x47, 4, 0, 0, 0, 0xFF }, camera.Commands[1]);
        }
    }

    [Fact]
    public async Task Move_ReachesACameraThatOnlyAnswersWrappedPackets_AndFailsWhenNoneAnswers()
    {
        using (var camera = new FakeCamera(0, 0, 0, wrappedOnly: true))
        {
            // This camera ignores raw packets, so a true result means the zoom reached it inside
            // the 8-byte wrapper.
            Assert.True(await ViscaService.DirectZoomAsync("127.0.0.1", 0x4000, camera.Port));
            // Exactly one command may be recorded, so the zoom is not delivered twice.
            lock (camera.Commands) Assert.Equal(new byte[] { 0x81, 0x01, 0x04, 0x47, 4, 0, 0, 0, 0xFF }, Assert.Single(camera.Commands));
        }

        // A bound socket that never answers; the same call must then return false.
        using var silent = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        Assert.False(await ViscaService.DirectZoomAsync("127.0.0.1", 0x4000, ((IPEndPoint)silent.Client.LocalEndPoint!).Port));
    }

    [Fact]
    public async Task PositionQueries_GiveUp_OnATcpCameraThatNeverReplies()
    {
        // The listener is started but never accepts or writes, so the queries must time out on
        // their own. WaitAsync only limits how long the test waits.
        using var tcp = new TcpListener(IPAddress.Loopback, 0);
        tcp.Start();
        int port = ((IPEndPoint)tcp.LocalEndpoint).Port;

        Assert.Null(await ViscaService.QueryPositionStringAsync("127.0.0.1", port).WaitAsync(TimeSpan.FromSeconds(10)));
        var (position, diagnostics) = await ViscaService.QueryPositionDiagnosticAsync("127.0.0.1", port).WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Null(position);
        Assert.Contains("TCP timeout", diagnostics);
    }

    /// <summary>
    /// One value has only two fields and the other has a non-hex field; both must fail to parse.
    /// </summary>
    [Theory]
    [InlineData("1A2B,FF3C")]
    [InlineData("1A2B,XYZ0,4000")]
    public void MalformedPosition_IsRejected(string value)
    {
        Assert.False(ViscaService.TryParsePosition(value, out _, out _, out _));
    }
}
