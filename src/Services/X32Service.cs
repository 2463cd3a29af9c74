/*
 * Controls a mixing console over OSC on UDP: commands go out as hand-built big-endian OSC packets
 * through one connected UdpClient, and a background listener decodes replies into fader, mute and
 * meter events. Connect creates the socket, starts the listener and an 8-second timer that
 * re-sends /xremote and, while metering is on, renews the two /meters subscriptions, then pushes
 * the show's channel names, icons and colors. The mute, fader, query and channel-config methods
 * return silently unless a client exists and the app is licensed. Mute state that is sent or
 * received is cached per channel, so repeated ApplyMuteState calls send only changes. The listener
 * thread shares this cache, so access to it is locked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using CueDirector.Models;

namespace CueDirector.Services
{
    public sealed class X32Service : IDisposable
    {
        /// <summary>
        /// Destination port for both the connected client and the broadcast scan.
        /// </summary>
        private const int Port = 10023;
        public const string MainChannelId = "main/st";

        private UdpClient? _udp;
        private System.Timers.Timer? _keepAliveTimer;
        private CancellationTokenSource? _listenCts;
        /// <summary>
        /// Not reset by Disconnect, so a later Connect resumes meter subscriptions without another
        /// StartMetering call.
        /// </summary>
        private bool _meteringActive;

        // ── Metering constants ─────────────────────────────────────────────────
        // Time factor sent with each /meters subscription.
        private const int MeterTimeFactor = 2;

        // Color indices (X32 official ColorNames)
        private const int ColorRed   = 1;
        private const int ColorWhite = 7;
        private const int IconBlank  = 1;

        // ── Connection lifecycle ──────────────────────────────────────────────

        public event Action<bool>? ConnectionStateChanged;
        /// <summary>
        /// These events are raised from the listener's background task, so UI subscribers must
        /// marshal to their own thread.
        /// </summary>
        public event Action<string, float>? FaderChanged;       // channelId, 0.0–1.0
        public event Action<string, bool>? MuteChanged;         // channelId, isMuted
        /// <summary>
        /// Fires with channelId (e.g. "ch/01", "auxin/05", "main/st") → linear peak 0.0–1.0.
        /// </summary>
        public event Action<IReadOnlyDictionary<string, float>>? MeterLevelsChanged;

        /// <summary>
        /// True as soon as Connect has created the client; UDP has no handshake, so this does not
        /// mean the device has answered.
        /// </summary>
        public bool IsConnected => _udp != null;

        public void Connect(string ip)
        {
            // Tears down any previous session first, so a reconnect never leaves two listeners or
            // timers running.
            Disconnect();
            // An empty or unparsable address leaves the service disconnected, and the Disconnect
            // call above has already raised ConnectionStateChanged(false).
            if (string.IsNullOrWhiteSpace(ip) || !IPAddress.TryParse(ip.Trim(), out var _))
                return;
            try
            {
                _udp = new UdpClient();
                _udp.Connect(IPAddress.Parse(ip.Trim()), Port);
                _listenCts = new CancellationTokenSource();
                // The loop receives this client and token directly rather than reading the fields,
                // so it keeps working on its own socket even after Disconnect nulls the fields.
                StartListening(_udp, _listenCts.Token);
                _keepAliveTimer = new System.Timers.Timer(8_000);
                // Elapsed runs on a thread-pool thread every 8 seconds, so these sends can overlap
                // with calls from the UI thread.
                _keepAliveTimer.Elapsed += (_, _) =>
                {
                    SendXRemote();
                    if (_meteringActive) RenewMeterSubscriptions();
                };
                _keepAliveTimer.Start();
                // Sent once immediately so the device hears from us without waiting for the first
                // timer tick.
                SendXRemote();
                ConnectionStateChanged?.Invoke(true);
                // Falls back to the default mic list when no show is loaded; the push itself runs
                // in the background.
                SyncChannelConfig(App.Current.CurrentShow?.X32Mics ?? X32MicChannel.CreateDefaultList());
                if (_meteringActive) RenewMeterSubscriptions();
            }
            catch
            {
                // Any socket failure undoes the partial setup and raises
                // ConnectionStateChanged(false).
                Disconnect();
            }
        }

        public void Disconnect()
        {
            _keepAliveTimer?.Stop();
            _keepAliveTimer?.Dispose();
            _keepAliveTimer = null;
            // Cancelling ends the listener loop through OperationCanceledException; disposing the
            // client below also breaks a pending receive.
            _listenCts?.Cancel();
            _listenCts = null;
            _udp?.Dispose();
            _udp = null;
            // Clearing the cache makes the first ApplyMuteState after a reconnect send every
            // channel, because nothing is known about the device's state yet.
            lock (_lastOnState) _lastOnState.Clear();
            // Fires even when nothing was connected, including from Connect's first step.
            ConnectionStateChanged?.Invoke(false);
        }

        private void SendXRemote() => SendRaw("/xremote");

        /// <summary>
        /// Sends a /info OSC query to 255.255.255.255 and returns the IP of the first responding X32/Wing, or null.
        /// </summary>
        public static async Task<string?> ScanForDeviceAsync()
        {
            // OSC /info packet: "/info" padded to 8 bytes + "," padded to 4 bytes = 12 bytes
            byte[] probe = { 0x2F, 0x69, 0x6E, 0x66, 0x6F, 0x00, 0x00, 0x00,
                             0x2C, 0x00, 0x00, 0x00 };
            // Runs on the thread pool because the synchronous Receive blocks for up to the
            // 2-second timeout.
            return await Task.Run(() =>
            {
                try
                {
                    using var bcast = new UdpClient();
                    bcast.EnableBroadcast = true;
                    bcast.Client.ReceiveTimeout = 2000;
                    bcast.Send(probe, probe.Length, "255.255.255.255", Port);
                    var ep = new IPEndPoint(IPAddress.Any, 0);
                    bcast.Receive(ref ep);   // blocks until a response arrives or timeout
                    // Returns the sender of the first datagram received, without inspecting its
                    // content; a timeout or socket error lands in the catch and yields null.
                    return ep.Address.ToString();
                }
                catch { return null; }
            });
        }

        // ── OSC Command Methods ───────────────────────────────────────────────

        // Tracks last on state sent or received per channel — for duplicate detection.
        // Locked on itself: the listener thread writes it too.
        private readonly Dictionary<string, bool> _lastOnState =
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Here true means the channel is on (unmuted). Example: if the cache holds ch/01=true and
        /// the map has ch/01=true and ch/02=false, only /ch/02/mix/on 0 is sent.
        /// </summary>
        public void ApplyMuteState(IReadOnlyDictionary<string, bool> onState)
        {
            if (!IsConnected || !App.Current.IsLicensed) return;
            lock (_lastOnState)
            {
                foreach (var (channelId, on) in onState)
                {
                    if (!_lastOnState.TryGetValue(channelId, out var last) || last != on)
                    {
                        SendInt($"/{channelId}/mix/on", on ? 1 : 0);
                        _lastOnState[channelId] = on;
                    }
                }
            }
        }

        /// <summary>Immediately sets mute on a channel and records the state (used by mute-all emergency and TD Mode direct clicks).</summary>
        public void SetMute(string channelId, bool muted)
        {
            if (!IsConnected || !App.Current.IsLicensed) return;
            // The device takes "on", so the mute flag is inverted: muted=true sends 0.
            SendInt($"/{channelId}/mix/on", !muted ? 1 : 0);
            lock (_lastOnState) _lastOnState[channelId] = !muted;
        }

        public void SetFader(string channelId, float value)
        {
            if (!IsConnected || !App.Current.IsLicensed) return;
            var addr  = $"/{channelId}/mix/fader";
            // Out-of-range input is pinned rather than rejected, so 1.3 sends 1.0 and -0.2 sends
            // 0.0.
            var clamp = Math.Clamp(value, 0f, 1f);
            Send(BuildOscFloat(addr, clamp));
        }

        public void RequestCurrentValue(string channelId)
        {
            if (!IsConnected || !App.Current.IsLicensed) return;
            // Sends the bare addresses with no type tag or argument; replies come back through
            // ParseIncoming as FaderChanged and MuteChanged.
            SendRaw($"/{channelId}/mix/fader");
            SendRaw($"/{channelId}/mix/on");
        }

        // ── Metering (/meters subscription) ───────────────────────────────────

        /// <summary>
        /// Piecewise fader float → dB curve.
        /// -∞ at 0, -90dB just above 0, -60dB at 0.0625, -30dB at 0.25, -10dB at 0.5, +10dB at 1.0.
        /// </summary>
        public static double FloatToDb(float f)
        {
            if (f <= 0f)     return double.NegativeInfinity;
            // Example: 0.03125 is halfway through the first segment and gives -75 dB; 0.375 gives
            // -30 + 0.5×20 = -20 dB.
            if (f <= 0.0625f) return Lerp(f, 0f,      0.0625, -90, -60);
            if (f <= 0.25f)  return Lerp(f, 0.0625,   0.25,   -60, -30);
            if (f <= 0.5f)   return Lerp(f, 0.25,     0.5,    -30, -10);
            // Inputs above 1 are capped, so the curve never exceeds +10 dB.
            return             Lerp(Math.Min(f, 1f),  0.5,    1.0,   -10,  10);
        }

        /// <summary>Inverse of FloatToDb — dB→float for relative nudge write-back.</summary>
        public static float DbToFloat(double db)
        {
            // Example: -20 dB falls in the -30..-10 segment and gives 0.25 + 0.5×0.25 = 0.375,
            // which round-trips with FloatToDb. Anything at or below -90 dB becomes 0.
            if (double.IsNegativeInfinity(db) || db <= -90) return 0f;
            if (db <= -60) return (float)Lerp(db, -90, -60,  0,    0.0625);
            if (db <= -30) return (float)Lerp(db, -60, -30,  0.0625, 0.25);
            if (db <= -10) return (float)Lerp(db, -30, -10,  0.25, 0.5);
            // Values above +10 dB would extrapolate past 1, so they are clamped to 1.
            return               (float)Math.Clamp(Lerp(db, -10, 10,  0.5,  1.0), 0, 1);
        }

        /// <summary>
        /// No division guard is needed because every caller passes distinct x0 and x1 and keeps x
        /// inside that segment.
        /// </summary>
        private static double Lerp(double x, double x0, double x1, double y0, double y1)
            => y0 + (x - x0) / (x1 - x0) * (y1 - y0);

        /// <summary>Starts periodic /meters subscription renewal keepalive.</summary>
        public void StartMetering()
        {
            // The flag is set even while disconnected, so Connect subscribes later.
            _meteringActive = true;
            if (IsConnected)
                RenewMeterSubscriptions();
        }

        /// <summary>
        /// Stops renewing /meters subscriptions.
        /// </summary>
        public void StopMetering()
            => _meteringActive = false;

        /// <summary>
        /// Subscriptions need periodic renewal, so this runs on every keep-alive tick while
        /// metering is active.
        /// </summary>
        private void RenewMeterSubscriptions()
        {
            SendMeterSubscribe("/meters/0"); // 40-channel fader meter block
            SendMeterSubscribe("/meters/2"); // Mix bank block (main L/R at indices 22/23)
        }

        private void SendMeterSubscribe(string blockAddress)
            => Send(BuildOscMeterSubscribe(blockAddress, MeterTimeFactor));

        /// <summary>
        /// Parses a /meters OSC blob (Int32 count + N × Float32 peak values).
        /// /meters/0: 40 channels — indices 0–31 = ch/01–32, 32–39 = auxin/01–08.
        /// /meters/2: index 22 = L bus, index 23 = R bus (main/st).
        /// </summary>
        private void HandleMeterBlob(string address, byte[] payload)
        {
            if (payload.Length < 4) return;
            // Count and values are read in host byte order with BitConverter, not through the
            // big-endian OSC helpers.
            int claimed = BitConverter.ToInt32(payload, 0);
            int actual  = (payload.Length - 4) / 4;
            // Trusts the smaller of the declared count and what the bytes can hold. Example: a
            // 164-byte payload has 40 values; if the header claims 50, 40 are used. A negative
            // claim yields no entries.
            int count   = Math.Min(claimed, actual);

            var levels = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);

            if (address.Equals("/meters/0", StringComparison.OrdinalIgnoreCase))
            {
                // 32 input channels then 8 aux channels
                int max = Math.Min(count, 40);
                for (int i = 0; i < max; i++)
                {
                    float peak = BitConverter.ToSingle(payload, 4 + i * 4);
                    // Example: i=0 gives ch/01, i=31 gives ch/32, and i=32 gives auxin/01 because
                    // 32-31=1.
                    var id = i < 32 ? $"ch/{i + 1:D2}" : $"auxin/{i - 31:D2}";
                    levels[id] = peak;
                }
            }
            else if (address.Equals("/meters/2", StringComparison.OrdinalIgnoreCase))
            {
                // Indices 22 (L) and 23 (R) → main stereo bus
                if (count > 23)
                {
                    float l = BitConverter.ToSingle(payload, 4 + 22 * 4);
                    float r = BitConverter.ToSingle(payload, 4 + 23 * 4);
                    // At least 24 values are required. The two sides are averaged into one level
                    // reported under MainChannelId.
                    levels[MainChannelId] = (l + r) / 2f;
                }
            }

            // A blob that is too short or from an unrecognized block raises no event.
            if (levels.Count > 0)
                MeterLevelsChanged?.Invoke(levels);
        }

        /// <summary>Pushes all active mic channel configs to X32 channel strips.</summary>
        public void SyncChannelConfig(IEnumerable<X32MicChannel> mics)
        {
            if (!IsConnected || !App.Current.IsLicensed) return;
            // Copies the sequence up front, so the background loop is not affected if the caller
            // changes its collection afterwards.
            var snapshot = mics.ToList();
            Task.Run(async () =>
            {
                foreach (var m in snapshot)
                {
                    // Stops partway through if Disconnect runs during the loop.
                    if (!IsConnected) return;
                    PushChannelConfig(m);
                    await Task.Delay(20); // avoid overwhelming X32 with rapid OSC messages
                }
            });
        }

        public void PushChannelConfig(X32MicChannel mic)
        {
            if (!IsConnected || !App.Current.IsLicensed) return;
            // Active mics get their name, icon and white color; inactive ones are reset to an
            // empty name, the blank icon and red.
            if (mic.Active)
            {
                SetChannelName(mic.ChannelId, mic.Name);
                SetChannelIcon(mic.ChannelId, mic.IconIndex);
                SetChannelColor(mic.ChannelId, ColorWhite);
            }
            else
            {
                // Clear inactive channels back to blank state
                SetChannelName(mic.ChannelId, "");
                SetChannelIcon(mic.ChannelId, IconBlank);
                SetChannelColor(mic.ChannelId, ColorRed);
            }
        }

        public void SetChannelName(string channelId, string name)
        {
            if (!IsConnected || !App.Current.IsLicensed) return;
            // Channel names are limited to 12 chars
            if (name.Length > 12) name = name[..12];
            SendString($"/{channelId}/config/name", name);
        }

        public void SetChannelIcon(string channelId, int iconIndex)
        {
            if (!IsConnected || !App.Current.IsLicensed) return;
            SendInt($"/{channelId}/config/icon", iconIndex);
        }

        public void SetChannelColor(string channelId, int colorIndex)
        {
            if (!IsConnected || !App.Current.IsLicensed) return;
            SendInt($"/{channelId}/config/color", colorIndex);
        }

        // ── UDP Listener ──────────────────────────────────────────────────────

        private void StartListening(UdpClient udp, CancellationToken ct)
        {
            // Fire-and-forget task: nothing awaits it, so the loop handles its own exceptions and
            // ends on cancellation or disposal.
            _ = Task.Run(async () =>
            {
                while (!ct.IsCancellationRequested)
                {
                    try
                    {
                        // Handles one datagram per iteration, and parsing runs inline on this
                        // background thread.
                        var result = await udp.ReceiveAsync(ct);
                        ParseIncoming(result.Buffer);
                    }
                    catch (OperationCanceledException) { break; }
                    catch (ObjectDisposedException) { break; }
                    catch { /* keep loop alive on transient errors */ }
                }
            }, ct);
        }

        // Decode incoming OSC correctly: mix/on returns Int32 (0/1), NOT Float32.
        private void ParseIncoming(byte[] data)
        {
            try
            {
                int offset = 0;
                var address = DecodeOscString(data, ref offset);
                // A message without a type tag, such as a bare query echo, is ignored.
                if (offset >= data.Length || data[offset] != (byte)',') return;
                var typeTag = DecodeOscString(data, ref offset);
                // Drops the leading comma. Only single-argument tags like "f", "i" or "b" match
                // the branches below; anything longer is ignored.
                var type = typeTag.Length > 1 ? typeTag[1..] : "";

                // Fader (float32 BE)
                if (type == "f" && TryExtractChannelId(address, "/mix/fader", out var chF))
                {
                    float val = DecodeOscFloatBE(data, ref offset);
                    FaderChanged?.Invoke(chF, val);
                }
                // Mute/On (int32 BE — NOT float32)
                else if (type == "i" && TryExtractChannelId(address, "/mix/on", out var chM))
                {
                    int val = DecodeOscInt32BE(data, ref offset);
                    // 0 means off, which is reported as muted.
                    bool muted = val == 0;
                    // Recording the device's reported state keeps ApplyMuteState from resending a
                    // value the device already holds.
                    lock (_lastOnState) _lastOnState[chM] = !muted; // keep state in sync
                    MuteChanged?.Invoke(chM, muted);
                }
                // Meter blob — response to our /meters subscription.
                else if (type == "b" &&
                         (address.Equals("/meters/0", StringComparison.OrdinalIgnoreCase) ||
                          address.Equals("/meters/2", StringComparison.OrdinalIgnoreCase)))
                {
                    var payload = DecodeOscBlob(data, ref offset);
                    HandleMeterBlob(address, payload);
                }
            }
            catch { }
        }

        private static bool TryExtractChannelId(string address, string suffix, out string channelId)
        {
            if (address.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
            {
                // Example: "/ch/01/mix/fader" with suffix "/mix/fader" gives "ch/01". A bare
                // "/mix/fader" leaves an empty id and returns false.
                channelId = address[..^suffix.Length].TrimStart('/');
                return channelId.Length > 0;
            }
            channelId = "";
            return false;
        }

        // ── OSC Encode/Decode ─────────────────────────────────────────────────

        private static string DecodeOscString(byte[] data, ref int offset)
        {
            int end = offset;
            while (end < data.Length && data[end] != 0) end++;
            var s = Encoding.ASCII.GetString(data, offset, end - offset);
            // Skips the NUL terminator plus padding. Example: "/info" is 5 characters plus NUL, so
            // 6 bytes, which pads to 8.
            offset += PaddedLength(end - offset + 1);
            return s;
        }

        private static int DecodeOscInt32BE(byte[] data, ref int offset)
        {
            var bytes = new byte[4];
            Buffer.BlockCopy(data, offset, bytes, 0, 4);
            // OSC numbers are big-endian, so the bytes are reversed on little-endian hosts before
            // conversion.
            if (BitConverter.IsLittleEndian) Array.Reverse(bytes);
            offset += 4;
            return BitConverter.ToInt32(bytes, 0);
        }

        private static float DecodeOscFloatBE(byte[] data, ref int offset)
        {
            var bytes = new byte[4];
            Buffer.BlockCopy(data, offset, bytes, 0, 4);
            if (BitConverter.IsLittleEndian) Array.Reverse(bytes);
            offset += 4;
            return BitConverter.ToSingle(bytes, 0);
        }

        /// <summary>Decodes an OSC blob: 4-byte big-endian Int32 length followed by raw payload, padded to 4 bytes.</summary>
        private static byte[] DecodeOscBlob(byte[] data, ref int offset)
        {
            // A declared length that runs past the buffer makes BlockCopy throw, and
            // ParseIncoming's catch then drops the packet.
            int len = DecodeOscInt32BE(data, ref offset);   // advances offset by 4
            var result = new byte[len];
            Buffer.BlockCopy(data, offset, result, 0, len);
            offset += PaddedLength(len);
            return result;
        }

        private static int PaddedLength(int length)
        {
            int rem = length % 4;
            // Rounds up to the next multiple of 4: 6 becomes 8, 8 stays 8, 9 becomes 12.
            return rem == 0 ? length : length + (4 - rem);
        }

        private void SendInt(string address, int value) => Send(BuildOscInt(address, value));
        private void SendString(string address, string value) => Send(BuildOscString(address, value));
        private void SendRaw(string address) => Send(EncodeString(address));
        private void Send(byte[] packet)
        {
            // Uses the client's connected endpoint. Nothing is sent when the client is null, and
            // send errors are swallowed.
            try { _udp?.Send(packet, packet.Length); }
            catch { }
        }

        // ── OSC Binary Encoding ───────────────────────────────────────────────

        private static byte[] PadTo4(byte[] data)
        {
            int rem = data.Length % 4;
            // An already aligned array is returned as the same instance, not copied.
            if (rem == 0) return data;
            var result = new byte[data.Length + (4 - rem)];
            Buffer.BlockCopy(data, 0, result, 0, data.Length);
            return result;
        }

        /// <summary>
        /// The appended NUL guarantees at least one terminator. Example: "/xremote" is 8 chars plus
        /// NUL, 9 bytes, padded to 12. Non-ASCII characters cannot be represented as they are in
        /// the ASCII encoding.
        /// </summary>
        private static byte[] EncodeString(string s) => PadTo4(Encoding.ASCII.GetBytes(s + "\0"));

        private static byte[] EncodeInt(int i)
        {
            var b = BitConverter.GetBytes(i);
            // Produces the big-endian byte order OSC requires; EncodeFloat below does the same for
            // floats.
            if (BitConverter.IsLittleEndian) Array.Reverse(b);
            return b;
        }

        private static byte[] EncodeFloat(float f)
        {
            var b = BitConverter.GetBytes(f);
            if (BitConverter.IsLittleEndian) Array.Reverse(b);
            return b;
        }

        /// <summary>
        /// Joins the parts in order with no extra padding, so each part must already be 4-byte
        /// aligned.
        /// </summary>
        private static byte[] Concat(params byte[][] parts)
        {
            var result = new byte[parts.Sum(p => p.Length)];
            int pos = 0;
            foreach (var p in parts) { Buffer.BlockCopy(p, 0, result, pos, p.Length); pos += p.Length; }
            return result;
        }

        private static byte[] BuildOscInt(string address, int value) =>
            Concat(EncodeString(address), EncodeString(",i"), EncodeInt(value));

        private static byte[] BuildOscString(string address, string value) =>
            Concat(EncodeString(address), EncodeString(",s"), EncodeString(value));

        private static byte[] BuildOscFloat(string address, float value) =>
            Concat(EncodeString(address), EncodeString(",f"), EncodeFloat(value));

        /// <summary>
        /// Encodes a /meters subscription OSC message: address /meters, types ",siii",
        /// then blockAddress + three Int32 params (0, 0, timeFactor).
        /// </summary>
        private static byte[] BuildOscMeterSubscribe(string blockAddress, int timeFactor) =>
            Concat(
                EncodeString("/meters"),
                EncodeString(",siii"),      // 'siii': String + 3 × Int32
                EncodeString(blockAddress), // string param: selects the block
                EncodeInt(0),               // int32 param 1
                EncodeInt(0),               // int32 param 2
                EncodeInt(timeFactor)       // int32 param 3: time factor
            );

        /// <summary>
        /// Disposing is the same as disconnecting, so it also raises ConnectionStateChanged(false).
        /// </summary>
        public void Dispose() => Disconnect();
    }
}
