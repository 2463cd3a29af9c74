/*
 * Hosts a small HTTP and WebSocket server on the first free port from 8080 to 8089 that serves a
 * single-page remote control, its PNG icons and a live JSON message channel. Each accepted TCP
 * connection is read as exactly one HTTP request: a GET to /ws with a websocket upgrade becomes a
 * long-lived client session, and other GETs are answered from the embedded page or image resources
 * and then closed. A WebSocket client must first send an auth message matching the configured PIN,
 * after which its JSON commands are raised as the public events. The Push methods broadcast JSON
 * state updates to every authenticated client. Start and Stop share the listener, cancellation
 * source and client table, and Stop tears down every live client.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace CueDirector.Services;

public sealed class RemoteControlService : IDisposable
{
    /// <summary>
    /// Shared by HandleInboundMessage and SendAsync. The camelCase policy makes outgoing record
    /// properties appear as "type", "cueId" and so on, which is what the page's handleMessage
    /// reads. Case-insensitive binding lets an inbound "cueId" or "CueId" fill InboundMessage.CueId
    /// alike.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Maps a request route to a file name under the application's Images resource folder;
    /// LoadImageResource adds the pack URI prefix. Lookups ignore case, so "/LOGO" matches too. The
    /// page uses these routes for its logo and the per-cue type icons.
    /// </summary>
    private static readonly Dictionary<string, string> IconRoutes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["/logo"]          = "CueDirector Icon.png",
        ["/icons/lights"]  = "Stage Light.png",
        ["/icons/audio"]   = "Audio.png",
        ["/icons/video"]   = "Video Projector.png",
        ["/icons/timeline"] = "Timeline.png",
        ["/icons/fx"]      = "Micro.png",
        ["/icons/ptz"]     = "PTZ.png",
    };

    /// <summary>
    /// Keyed by the part of the path after "/stageplot/icon/". For example
    /// "/stageplot/icon/mh_wash" resolves to Images/fixtures/MH_Wash_white.png.
    /// PushStagePlotSnapshot builds element URLs from each element's TypeKey, and always uses the
    /// "pixels" key for pixel strands.
    /// </summary>
    private static readonly Dictionary<string, string> PlotIconRoutes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["truss"]       = "fixtures/Truss_white.png",
        ["par"]         = "fixtures/Par_Can_white.png",
        ["led_par"]     = "fixtures/LED_Par_white.png",
        ["spot"]        = "fixtures/spot_white.png",
        ["spot2"]       = "fixtures/spot-2_white.png",
        ["mh"]          = "fixtures/MH_white.png",
        ["mh_spot"]     = "fixtures/MH_Spot_white.png",
        ["mh_wash"]     = "fixtures/MH_Wash_white.png",
        ["bar1"]        = "fixtures/Light_Bar_white.png",
        ["bar2"]        = "fixtures/LED_Bar2_white.png",
        ["projector"]   = "fixtures/projector_white.png",
        ["led_screen"]  = "fixtures/led_screen_white.png",
        ["fog"]         = "fixtures/fog_white.png",
        ["ptz"]         = "fixtures/ptz_white.png",
        ["pixels"]      = "fixtures/pixels_white.png",
    };

    /// <summary>
    /// Holds the PNG bytes for each route, keyed by the route with any query string removed, and
    /// ignores case. It is filled lazily on the first request. Keys from the two route tables never
    /// collide, because one uses "/icons/ptz" and the other "/stageplot/icon/ptz".
    /// </summary>
    private readonly ConcurrentDictionary<string, byte[]> _imageCache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Set only when Start manages to bind a port, and cleared by Stop.
    /// </summary>
    private TcpListener? _listener;
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Volatile because IsRunning reads it from any thread, while both Start/Stop and the
    /// background accept loop write it.
    /// </summary>
    private volatile bool _running;

    /// <summary>
    /// Holds one entry per open WebSocket session, each under a fresh Guid. HandleWebSocketAsync
    /// adds the entry and removes it in its finally block, and Stop clears the whole table. It is
    /// concurrent because accept tasks, Broadcast callers and Stop all touch it from different
    /// threads.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, ClientConnection> _clients = new();
    /// <summary>
    /// Guards the two auth fields below. Those fields belong to the service, not to a connection,
    /// so one lockout applies to every client at once.
    /// </summary>
    private readonly object _authLock = new();
    private int _failedAuths;
    /// <summary>
    /// Holds the UTC time until which every PIN is refused. It starts at DateTime.MinValue, so
    /// nothing is blocked until the first lockout.
    /// </summary>
    private DateTime _authBlockedUntil;

    /// <summary>
    /// Holds the state of one WebSocket peer. Authed starts false, so the client gets no broadcasts
    /// and no commands are accepted until it passes the PIN check.
    /// </summary>
    private sealed class ClientConnection
    {
        public ClientConnection(WebSocket socket)
        {
            Socket = socket;
            // A one-slot semaphore, because a WebSocket allows only one send in flight at a time.
            // Broadcast and the auth reply can fire several SendAsync calls for the same client at
            // once. Receives need no lock, since only ReceiveLoopAsync reads from the socket.
            SendLock = new SemaphoreSlim(1, 1);
        }
        public WebSocket Socket { get; }
        public bool Authed { get; set; }
        public SemaphoreSlim SendLock { get; }
    }

    /// <summary>
    /// This is the bound port while running. It is 0 before the first Start and after Stop.
    /// </summary>
    public int Port { get; private set; }
    /// <summary>
    /// Refreshed on every Start call, even one that fails to bind. Stop leaves it as it was.
    /// </summary>
    public string LocalIp { get; private set; } = "";
    public bool IsRunning => _running;

    /// <summary>
    /// These events are raised from a connection's background task, not the WPF UI thread, so
    /// handlers that touch UI objects have to marshal to the dispatcher themselves.
    /// </summary>
    public event Action? NextCueRequested;
    public event Action? PrevCueRequested;
    public event Action<Guid>? JumpToCueRequested;
    /// <summary>
    /// Passes the channel id and float exactly as the client sent them. Nothing here checks the
    /// range; the bundled page sends values from 0 to 1.
    /// </summary>
    public event Action<string, float>? SetFaderRequested;
    public event Action<string, bool>? SetMuteRequested;
    public event Action? StagePlotRequested;
    public event Action<string>? FixtureSelected;
    /// <summary>
    /// Carries the fixture id string, channel offset and DMX value straight from the message,
    /// unchecked.
    /// </summary>
    public event Action<string, int, int>? SetDmxChannelRequested;
    /// <summary>
    /// Reports the client count right after a session is added or removed. Unauthenticated sessions
    /// are counted too.
    /// </summary>
    public event Action<int>? ClientCountChanged;
    /// <summary>
    /// Raised for every successful auth message, including a repeat from a client that was already
    /// authenticated.
    /// </summary>
    public event Action? ClientAuthenticated;

    /// <summary>
    /// Does nothing while already running. Ports are tried in ascending order, so if 8080 and 8081
    /// are taken the server binds 8082. If all ten fail, the service stays stopped.
    /// </summary>
    public void Start()
    {
        if (_running) return;

        LocalIp = DiscoverLocalIp();

        for (int port = 8080; port <= 8089; port++)
        {
            try
            {
                // IPAddress.Any accepts connections on every interface, so tablets and phones on
                // the LAN can reach the page at LocalIp:Port.
                var listener = new TcpListener(IPAddress.Any, port);
                listener.Start();
                _listener = listener;
                Port = port;
                break;
            }
            catch (SocketException)
            {
                // Binding fails with a SocketException when the port is already in use, so the
                // loop moves on to the next one.
                continue;
            }
        }

        if (_listener == null) return; // Could not bind any port in range — stay not-running

        // The flag and token source have to exist before the accept loop starts, because the loop
        // captures the token at launch. The task is discarded, so the only outward sign of the
        // loop ending is _running.
        _running = true;
        _cts = new CancellationTokenSource();
        _ = Task.Run(() => AcceptLoopAsync(_cts.Token));
    }

    /// <summary>
    /// The order matters. Cancelling first makes the accept loop treat the exception from Stop() on
    /// the listener as a shutdown rather than a fault. Clients are aborted before the token source
    /// is disposed, and Port returns to 0.
    /// </summary>
    public void Stop()
    {
        if (!_running) return;
        _running = false;

        _cts?.Cancel();
        try { _listener?.Stop(); } catch { }
        _listener = null;

        // Abort any still-connected clients (their HandleWebSocketAsync tasks are cancelled mid-
        // receive and won't get a chance to clean up dictionary entries or run their `finally`
        // disposal themselves before the cts itself is disposed below).
        foreach (var c in _clients.Values)
        {
            try { c.Socket.Abort(); } catch { }
            // Disposing the lock here is the reason SendAsync catches ObjectDisposedException
            // around WaitAsync and Release.
            c.SendLock.Dispose();
        }
        _clients.Clear();

        _cts?.Dispose();
        _cts = null;
        Port = 0;
    }

    /// <summary>
    /// Dispose is just Stop, so a second call or a call after Stop does nothing.
    /// </summary>
    public void Dispose() => Stop();

    /// <summary>
    /// Connecting a UDP socket performs no handshake, but it makes the operating system pick the
    /// outgoing interface and fill in LocalEndPoint. That interface's IPv4 address is returned.
    /// With no route, or on any error, the method falls back to loopback.
    /// </summary>
    private static string DiscoverLocalIp()
    {
        try
        {
            using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            socket.Connect("8.8.8.8", 65530); // No packet actually sent for UDP connect
            if (socket.LocalEndPoint is IPEndPoint endPoint)
                return endPoint.Address.ToString();
        }
        catch
        {
            // Fall through
        }
        return "127.0.0.1";
    }

    /// <summary>
    /// Each accepted client runs on its own task, so a slow or silent peer never holds up the next
    /// accept. Cancellation, a disposed listener or a socket error, which is what Stop and listener
    /// shutdown produce, all end the loop. Any other exception is swallowed and accepting
    /// continues.
    /// </summary>
    private async Task AcceptLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await _listener!.AcceptTcpClientAsync(ct);
                // Passing ct to Task.Run means a connection accepted just as Stop cancels is never
                // started.
                _ = Task.Run(() => HandleConnectionAsync(client, ct), ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (ObjectDisposedException)
            {
                break;
            }
            catch (SocketException)
            {
                break;
            }
            catch
            {
                // Ignore individual accept failures
            }
        }

        if (!ct.IsCancellationRequested) _running = false; // a Stop already cleared it, and a later Start may have set it again
    }

    /// <summary>
    /// Serves exactly one HTTP request per TCP connection; every plain response says Connection:
    /// close. The using block disposes the client and its stream once the handler returns, whether
    /// after a short response or when a WebSocket session ends.
    /// </summary>
    private async Task HandleConnectionAsync(TcpClient tcpClient, CancellationToken ct)
    {
        using (tcpClient)
        {
            // Turns off Nagle batching so small WebSocket messages, such as a stream of fader
            // updates, go out right away instead of waiting to be combined.
            tcpClient.NoDelay = true;

            try
            {
                // TCP keepalive so a peer that vanished without a FIN/RST (WiFi dropout, app
                // force-kill) is eventually noticed instead of sitting silently dead forever.
                tcpClient.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
                // With these values, a peer that stops answering is declared dead after about 30 +
                // 3 × 10 = 60 seconds. Once the socket then errors, the WebSocket receive fails
                // and the session cleans up.
                tcpClient.Client.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveTime, 30);       // idle seconds before first probe
                tcpClient.Client.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveInterval, 10);   // seconds between probes
                tcpClient.Client.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveRetryCount, 3);  // failures before dead
            }
            catch
            {
                // Best-effort — never abort an accepted connection over a keepalive setsockopt failure
            }

            NetworkStream stream = tcpClient.GetStream();

            (string Method, string Path, Dictionary<string, string> Headers) request;
            try
            {
                // The 20-second limit applies only to reading the request head, so a client that
                // opens a socket and sends nothing is dropped. It is linked to ct so Stop also
                // cancels it. The WebSocket session below is passed ct alone, so long-lived
                // sockets are not cut off after 20 seconds.
                using var requestCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                requestCts.CancelAfter(TimeSpan.FromSeconds(20));
                request = await ReadHttpRequestAsync(stream, requestCts.Token);
                // A null Method means the peer closed early, the head exceeded the size cap, or
                // the request line was malformed. Returning lets the using block close the socket.
                if (request.Method == null) return;

                // The header name and value are compared ignoring case. The path must be exactly
                // "/ws", because the query string has not been stripped yet. Any other request
                // that carries an Upgrade header falls through to ordinary routing.
                if (request.Headers.TryGetValue("upgrade", out var upgrade) &&
                    upgrade.Equals("websocket", StringComparison.OrdinalIgnoreCase) &&
                    request.Path == "/ws")
                {
                    await HandleWebSocketAsync(stream, request.Headers, ct);
                    return;
                }

                // Strip a query string, if any, before matching a route.
                int q = request.Path.IndexOf('?');
                // For example, "/logo?v=2" becomes "/logo" before the route tables are checked.
                string route = q >= 0 ? request.Path[..q] : request.Path;

                // Only GET is served. The method comparison is case-sensitive, so any other method
                // ends at the final 404.
                if (request.Method == "GET" && (route == "/" || route == "/index.html"))
                {
                    await WriteHttpResponseAsync(stream, 200, "text/html; charset=utf-8", Encoding.UTF8.GetBytes(PageHtml));
                    return;
                }

                if (request.Method == "GET" && IconRoutes.TryGetValue(route, out var resourceName))
                {
                    // The resource is loaded once per route and then served from memory. When the
                    // resource cannot be loaded the value is null and the request gets a 404.
                    var bytes = _imageCache.GetOrAdd(route, _ => LoadImageResource(resourceName)!);
                    if (bytes != null)
                    {
                        await WriteHttpResponseAsync(stream, 200, "image/png", bytes);
                        return;
                    }
                    await WriteHttpResponseAsync(stream, 404, "text/plain", "Not found"u8.ToArray());
                    return;
                }

                const string plotIconPrefix = "/stageplot/icon/";
                if (request.Method == "GET" && route.StartsWith(plotIconPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    // For example, "/stageplot/icon/LED_PAR" yields the key "LED_PAR", which
                    // matches "led_par" because the table ignores case. An unknown key drops to
                    // the 404 below.
                    string key = route[plotIconPrefix.Length..];
                    if (PlotIconRoutes.TryGetValue(key, out var plotResourceName))
                    {
                        var bytes = _imageCache.GetOrAdd(route, _ => LoadImageResource(plotResourceName)!);
                        if (bytes != null)
                        {
                            await WriteHttpResponseAsync(stream, 200, "image/png", bytes);
                            return;
                        }
                    }
                    await WriteHttpResponseAsync(stream, 404, "text/plain", "Not found"u8.ToArray());
                    return;
                }

                // Any other path, or a non-GET method on a known path, ends here.
                await WriteHttpResponseAsync(stream, 404, "text/plain", "Not found"u8.ToArray());
            }
            catch
            {
                // Silently ignore connection-level parse/read errors
            }
        }
    }

    /// <summary>
    /// Builds a pack URI pointing at a resource compiled into the application under Images/. The
    /// bytes are copied into an array so the cached copy outlives the resource stream. A missing
    /// resource, or any exception while reading, gives null.
    /// </summary>
    private static byte[]? LoadImageResource(string fileName)
    {
        try
        {
            var resourceInfo = Application.GetResourceStream(new Uri($"pack://application:,,,/Images/{fileName}", UriKind.Absolute));
            if (resourceInfo == null) return null;
            using var memory = new MemoryStream();
            resourceInfo.Stream.CopyTo(memory);
            return memory.ToArray();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Reads one byte at a time so nothing past the blank line ending the head is consumed. After
    /// an upgrade, that leaves the stream positioned where the WebSocket frames begin. Any request
    /// body is never read. Each failure is returned as a tuple with a null Method, which the caller
    /// checks.
    /// </summary>
    private static async Task<(string Method, string Path, Dictionary<string, string> Headers)> ReadHttpRequestAsync(NetworkStream stream, CancellationToken ct)
    {
        var buffer = new List<byte>(512);
        var oneByte = new byte[1];

        while (true)
        {
            int read = await stream.ReadAsync(oneByte, ct);
            // Zero bytes read means the peer closed the connection before finishing the head.
            if (read == 0) return (null!, "", new Dictionary<string, string>());

            buffer.Add(oneByte[0]);

            int n = buffer.Count;
            // Checks whether the last four bytes are CR LF CR LF, the empty line that ends an HTTP
            // head.
            if (n >= 4 && buffer[n - 4] == (byte)'\r' && buffer[n - 3] == (byte)'\n' && buffer[n - 2] == (byte)'\r' && buffer[n - 1] == (byte)'\n')
                break;

            // Gives up once 16385 bytes have arrived without a blank line.
            if (n > 16384) return (null!, "", new Dictionary<string, string>()); // guard against absurdly large requests
        }

        // ASCII decoding turns any byte above 127 into '?', which is enough for routes and the
        // headers used here.
        string raw = Encoding.ASCII.GetString(buffer.ToArray());
        // RemoveEmptyEntries drops the empty strings left by the final CR LF CR LF.
        var lines = raw.Split("\r\n", StringSplitOptions.RemoveEmptyEntries);
        if (lines.Length == 0) return (null!, "", new Dictionary<string, string>());

        // For example, "GET /icons/audio HTTP/1.1" splits into Method "GET" and Path
        // "/icons/audio". The protocol version is ignored, and a line with fewer than two parts is
        // rejected.
        var requestLine = lines[0].Split(' ');
        if (requestLine.Length < 2) return (null!, "", new Dictionary<string, string>());

        // The case-insensitive comparer is why HandleConnectionAsync and HandleWebSocketAsync can
        // look up "upgrade" and "sec-websocket-key" in lower case.
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 1; i < lines.Length; i++)
        {
            int colon = lines[i].IndexOf(':');
            if (colon < 0) continue;
            headers[lines[i][..colon].Trim()] = lines[i][(colon + 1)..].Trim();
        }

        return (requestLine[0], requestLine[1], headers);
    }

    /// <summary>
    /// Writes a complete HTTP/1.1 response: status line, headers, then the body. Only 200 and 404
    /// are used, and any other code would be labelled "Error". Connection: close matches the
    /// one-request-per-connection handling. no-store makes the browser fetch the page and icons
    /// again on each load.
    /// </summary>
    private static async Task WriteHttpResponseAsync(NetworkStream stream, int status, string contentType, byte[] body)
    {
        string statusText = status switch { 200 => "OK", 404 => "Not Found", _ => "Error" };
        string head =
            $"HTTP/1.1 {status} {statusText}\r\n" +
            $"Content-Type: {contentType}\r\n" +
            $"Content-Length: {body.Length}\r\n" +
            "Connection: close\r\n" +
            "Cache-Control: no-store\r\n\r\n";
        await stream.WriteAsync(Encoding.ASCII.GetBytes(head));
        await stream.WriteAsync(body);
    }

    /// <summary>
    /// This is the fixed GUID the WebSocket protocol defines for computing the handshake accept
    /// value.
    /// </summary>
    private const string WebSocketGuid = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";

    /// <summary>
    /// Performs the server side of the WebSocket opening handshake on the already-read request,
    /// then runs the session until it ends. Without a Sec-WebSocket-Key header it returns at once,
    /// and the caller closes the connection.
    /// </summary>
    private async Task HandleWebSocketAsync(NetworkStream stream, Dictionary<string, string> headers, CancellationToken ct)
    {
        if (!headers.TryGetValue("sec-websocket-key", out var key)) return;

        // The accept value is base64(SHA-1(client key + fixed GUID)), as the WebSocket protocol
        // requires. The browser rejects the upgrade if the value does not match.
        string acceptKey = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key + WebSocketGuid)));

        string handshake =
            "HTTP/1.1 101 Switching Protocols\r\n" +
            "Upgrade: websocket\r\n" +
            "Connection: Upgrade\r\n" +
            $"Sec-WebSocket-Accept: {acceptKey}\r\n\r\n";
        await stream.WriteAsync(Encoding.ASCII.GetBytes(handshake), ct);

        // Wraps the raw stream now that the 101 response has been sent. From here on, frames are
        // handled by the WebSocket class, which also sends keep-alive frames every 30 seconds.
        var ws = WebSocket.CreateFromStream(stream, isServer: true, subProtocol: null, keepAliveInterval: TimeSpan.FromSeconds(30));
        var client = new ClientConnection(ws);
        var id = Guid.NewGuid();
        // The client is registered before receiving starts so Broadcast can reach it, but only
        // after it authenticates.
        _clients[id] = client;
        ClientCountChanged?.Invoke(_clients.Count);

        try
        {
            await ReceiveLoopAsync(client, ct);
        }
        finally
        {
            // This runs on a normal close, on a receive error and on cancellation, so the table
            // and the count stay correct whichever way the session ends.
            _clients.TryRemove(id, out _);
            client.SendLock.Dispose();
            ws.Dispose();
            ClientCountChanged?.Invoke(_clients.Count);
        }
    }

    /// <summary>
    /// Each pass of the outer loop gathers one complete message. A fragmented or large text message
    /// is collected chunk by chunk until EndOfMessage; a 20000-byte message needs at least three
    /// receives into the 8192-byte buffer. The loop exits when the socket leaves the Open state,
    /// when ct is cancelled, or when the peer sends Close.
    /// </summary>
    private async Task ReceiveLoopAsync(ClientConnection client, CancellationToken ct)
    {
        var buffer = new byte[8192];

        while (client.Socket.State == WebSocketState.Open && !ct.IsCancellationRequested)
        {
            using var ms = new MemoryStream();
            WebSocketReceiveResult result;

            do
            {
                result = await client.Socket.ReceiveAsync(buffer, ct);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    try
                    {
                        // Answers the peer's Close frame so the closing handshake completes on
                        // both sides.
                        await client.Socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, ct);
                    }
                    catch
                    {
                        // Ignore close handshake failures
                    }
                    return;
                }

                ms.Write(buffer, 0, result.Count);
            }
            while (!result.EndOfMessage);

            // Binary messages are read in full and then dropped, because the protocol here is JSON
            // text only.
            if (result.MessageType != WebSocketMessageType.Text) continue;

            // Handled on the receive task itself, so one client's messages are processed strictly
            // in the order they arrived.
            HandleInboundMessage(client, Encoding.UTF8.GetString(ms.ToArray()));
        }
    }

    /// <summary>
    /// Every property is nullable so that any message shape binds. Each message type needs its own
    /// subset of fields, which the when guards in HandleInboundMessage check.
    /// </summary>
    private sealed class InboundMessage
    {
        public string? Type { get; set; }
        public string? Pin { get; set; }
        public string? CueId { get; set; }
        public string? ChannelId { get; set; }
        public float? Value { get; set; }
        public bool? Muted { get; set; }
        public string? FixtureId { get; set; }
        public int? ChannelOffset { get; set; }
        public int? DmxValue { get; set; }
    }

    /// <summary>
    /// Unparseable JSON, a JSON null or a missing "type" is dropped silently. An "auth" message is
    /// always handled. Every other type is ignored unless this connection has already passed the
    /// PIN check.
    /// </summary>
    private void HandleInboundMessage(ClientConnection client, string json)
    {
        InboundMessage? msg;
        try
        {
            msg = JsonSerializer.Deserialize<InboundMessage>(json, JsonOpts);
        }
        catch
        {
            return;
        }

        if (msg?.Type == null) return;

        // A PIN check passes only when no lockout is active, the configured RemotePin is
        // non-empty, and the sent PIN matches it exactly. With an empty RemotePin, no client can
        // authenticate.
        if (msg.Type == "auth")
        {
            bool ok;
            lock (_authLock)
            {
                // Five wrong PINs (from any connection) refuse every PIN for 30 s, so the short PIN can't be brute-forced.
                ok = DateTime.UtcNow >= _authBlockedUntil &&
                     !string.IsNullOrEmpty(App.Current.Settings.RemotePin) && msg.Pin == App.Current.Settings.RemotePin;
                // Worked example: four bad tries leave the counter at 4. The fifth makes it 5,
                // which resets it to 0 and blocks every PIN for 30 seconds. Tries during the block
                // fail and count again, and any later success resets the counter to 0.
                _failedAuths = ok ? 0 : _failedAuths + 1;
                if (_failedAuths >= 5)
                {
                    _failedAuths = 0;
                    _authBlockedUntil = DateTime.UtcNow.AddSeconds(30);
                }
            }
            // Set on every auth attempt, so a failed auth message from a client that was already
            // authenticated also clears its access.
            client.Authed = ok;
            // Sent without awaiting. It serializes as {"type":"authResult","ok":true} or with
            // "ok":false, which the page uses to show or hide its PIN gate.
            _ = SendAsync(client, new AuthResultMsg("authResult", ok));
            if (ok) ClientAuthenticated?.Invoke();
            return;
        }

        if (!client.Authed) return; // Ignore everything until this client passes the PIN check

        // Unknown types are ignored. A case whose when guard fails is skipped too, so for example
        // a jumpToCue whose cueId is not a valid GUID does nothing.
        switch (msg.Type)
        {
            case "nextCue":
                NextCueRequested?.Invoke();
                break;
            case "prevCue":
                PrevCueRequested?.Invoke();
                break;
            case "jumpToCue" when msg.CueId != null && Guid.TryParse(msg.CueId, out var cueId):
                JumpToCueRequested?.Invoke(cueId);
                break;
            case "setFader" when msg.ChannelId != null && msg.Value.HasValue:
                SetFaderRequested?.Invoke(msg.ChannelId, msg.Value.Value);
                break;
            case "setMute" when msg.ChannelId != null && msg.Muted.HasValue:
                SetMuteRequested?.Invoke(msg.ChannelId, msg.Muted.Value);
                break;
            case "stagePlotRequest":
                StagePlotRequested?.Invoke();
                break;
            case "selectFixture" when msg.FixtureId != null:
                FixtureSelected?.Invoke(msg.FixtureId);
                break;
            case "setDmxChannel" when msg.FixtureId != null && msg.ChannelOffset.HasValue && msg.DmxValue.HasValue:
                SetDmxChannelRequested?.Invoke(msg.FixtureId, msg.ChannelOffset.Value, msg.DmxValue.Value);
                break;
        }
    }

    /// <summary>
    /// These records are serialized with JsonOpts, so each becomes a camelCase JSON object. The
    /// Type field is the discriminator the page's handleMessage switches on.
    /// </summary>
    private sealed record AuthResultMsg(string Type, bool Ok);

    private sealed record CueDto(string Id, string Number, string Label, bool Lights, bool Audio, bool Video, bool Timeline, bool Fx, bool Ptz);
    private sealed record CueListSnapshotMsg(string Type, string? ActiveCueId, List<CueDto> Cues);
    private sealed record ActiveCueChangedMsg(string Type, string CueId);

    private sealed record ChannelDto(string Id, string Name, bool Ensemble);
    private sealed record MixerInitMsg(string Type, List<ChannelDto> Channels);
    private sealed record FaderChangedMsg(string Type, string ChannelId, float Value);
    private sealed record MuteChangedMsg(string Type, string ChannelId, bool Muted);

    /// <summary>
    /// X and Y are the element's centre in plot coordinates; the page subtracts half the width and
    /// height to place it. IconUrl points at one of the /stageplot/icon routes.
    /// </summary>
    private sealed record PlotElementDto(string IconUrl, double X, double Y, double Width, double Height, double Rotation, bool FlipH, bool FlipV);
    /// <summary>
    /// X and Y give the dot's centre. The page positions the dot there, and its CSS negative
    /// margins centre the 26-pixel circle on that point.
    /// </summary>
    private sealed record PlotFixtureDto(string Id, string Name, double X, double Y);
    private sealed record PlotPixelStrandDto(string IconUrl, string Name, double X, double Y);
    private sealed record StagePlotSnapshotMsg(string Type, string? BackgroundUrl, int CanvasWidth, int CanvasHeight,
        List<PlotElementDto> Elements, List<PlotFixtureDto> Fixtures, List<PlotPixelStrandDto> PixelStrands);

    /// <summary>
    /// RangeStart and RangeEnd become the min and max of the page's slider for this channel, and
    /// Value becomes its start position.
    /// </summary>
    private sealed record ChannelDetailDto(int Offset, string Name, string ChannelType, int RangeStart, int RangeEnd, int Value);
    private sealed record FixtureDetailMsg(string Type, string FixtureId, string Name, int Universe, int StartAddress, List<ChannelDetailDto> Channels);

    public void PushActiveCue(Guid cueId)
        => Broadcast(new ActiveCueChangedMsg("activeCueChanged", cueId.ToString()));

    /// <summary>
    /// Sends the whole cue list. The page replaces its list and highlights the row whose id equals
    /// activeCueId; a null id leaves no row highlighted.
    /// </summary>
    public void PushCueListSnapshot(Guid? activeCueId, IReadOnlyList<CueSummary> cues)
        => Broadcast(new CueListSnapshotMsg("cueListSnapshot", activeCueId?.ToString(),
            cues.Select(c => new CueDto(c.Id.ToString(), c.Number, c.Label, c.Lights, c.Audio, c.Video, c.Timeline, c.Fx, c.Ptz)).ToList()));

    /// <summary>
    /// The page rebuilds every strip from this message, starting each at 0.75 and unmuted, until
    /// faderChanged and muteChanged pushes arrive.
    /// </summary>
    public void PushMixerInit(IReadOnlyList<MixerChannelSummary> channels)
        => Broadcast(new MixerInitMsg("mixerInit", channels.Select(c => new ChannelDto(c.Id, c.Name, c.Ensemble)).ToList()));

    public void PushFaderChanged(string channelId, float value) => Broadcast(new FaderChangedMsg("faderChanged", channelId, value));
    public void PushMuteChanged(string channelId, bool muted) => Broadcast(new MuteChangedMsg("muteChanged", channelId, muted));

    /// <summary>
    /// BackgroundUrl is always null here, so the page lays out on canvasWidth × canvasHeight.
    /// Element URLs are built from TypeKey; for example "led_par" becomes
    /// "/stageplot/icon/led_par". Keys made of letters, digits and underscores pass through the
    /// escaping unchanged. The server matches the raw path without unescaping, and a key missing
    /// from PlotIconRoutes gets a 404.
    /// </summary>
    public void PushStagePlotSnapshot(int canvasWidth, int canvasHeight,
        IReadOnlyList<PlotElementSummary> elements, IReadOnlyList<PlotFixtureSummary> fixtures, IReadOnlyList<PlotPixelStrandSummary> pixelStrands)
        => Broadcast(new StagePlotSnapshotMsg("stagePlotSnapshot", null, canvasWidth, canvasHeight,
            elements.Select(e => new PlotElementDto("/stageplot/icon/" + Uri.EscapeDataString(e.TypeKey), e.X, e.Y, e.Width, e.Height, e.Rotation, e.FlipH, e.FlipV)).ToList(),
            fixtures.Select(f => new PlotFixtureDto(f.Id.ToString(), f.Name, f.X, f.Y)).ToList(),
            pixelStrands.Select(p => new PlotPixelStrandDto("/stageplot/icon/pixels", p.Name, p.X, p.Y)).ToList()));

    /// <summary>
    /// Goes to every authenticated client. The page ignores it unless that fixture is the one
    /// currently selected there.
    /// </summary>
    public void PushFixtureDetail(Guid fixtureId, string name, int universe, int startAddress, IReadOnlyList<FixtureChannelSummary> channels)
        => Broadcast(new FixtureDetailMsg("fixtureDetail", fixtureId.ToString(), name, universe, startAddress,
            channels.Select(c => new ChannelDetailDto(c.Offset, c.Name, c.ChannelType, c.RangeStart, c.RangeEnd, c.Value)).ToList()));

    /// <summary>
    /// A fire-and-forget fan-out. It returns without waiting for any send, skips unauthenticated
    /// clients, and can be called from any thread. A slow client never delays the others, because
    /// each send waits only on its own client's lock.
    /// </summary>
    private void Broadcast<T>(T message)
    {
        if (_clients.IsEmpty) return;
        foreach (var client in _clients.Values)
        {
            if (!client.Authed) continue;
            _ = SendAsync(client, message);
        }
    }

    /// <summary>
    /// Serializes the message before taking the lock so the lock is held only for the network
    /// write. The state is checked again after the lock is taken, because the socket may have
    /// closed while this call waited. CancellationToken.None means Stop ends a stuck send through
    /// Abort, not through cancellation.
    /// </summary>
    private static async Task SendAsync<T>(ClientConnection client, T message)
    {
        if (client.Socket.State != WebSocketState.Open) return;
        var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(message, JsonOpts));
        try
        {
            await client.SendLock.WaitAsync();
        }
        catch (ObjectDisposedException)
        {
            return; // Client was removed (and its send lock disposed) between the caller iterating and us getting here
        }
        try
        {
            if (client.Socket.State == WebSocketState.Open)
                await client.Socket.SendAsync(bytes, WebSocketMessageType.Text, endOfMessage: true, CancellationToken.None);
        }
        catch
        {
            // Drop this send — the peer will notice the dead connection and reconnect itself
        }
        finally
        {
            // The lock may have been disposed by Stop or the session's finally block while the
            // send was running, so a failed Release is ignored.
            try { client.SendLock.Release(); } catch (ObjectDisposedException) { }
        }
    }

    /// <summary>
    /// The self-contained remote page served at "/". It opens a WebSocket to /ws on the same host,
    /// reconnects 2 seconds after a close, and re-sends a stored or just-typed PIN on each connect.
    /// The Cue List, Mixer and Stage Plot pages send nextCue, prevCue, jumpToCue, setFader,
    /// setMute, stagePlotRequest, selectFixture and setDmxChannel messages. The mixer's dB curve
    /// maps 0.75 to 0 dB; +3 dB then gives 0.5 + 13/20 × 0.5 = 0.825. DMX slider moves are
    /// coalesced per channel offset and flushed every 50 ms. The plot is scaled down to fit its box
    /// but never enlarged, so a 1600 × 1000 plot in an 800 × 500 box draws at 0.5.
    /// </summary>
    private const string PageHtml = """
<!doctype html>
<html>
<head>
<meta charset="utf-8">
<meta name="viewport" content="width=device-width, initial-scale=1, maximum-scale=1, user-scalable=no">
<title>CueDirector Remote</title>
<style>
* { box-sizing: border-box; -webkit-tap-highlight-color: transparent; user-select: none; }
html, body { margin: 0; padding: 0; height: 100%; background: #0A0A0A; color: #FFFFFF;
  font-family: -apple-system, BlinkMacSystemFont, "Segoe UI", Roboto, sans-serif; overscroll-behavior: none; }

#pin-gate { position: fixed; inset: 0; display: flex; flex-direction: column; align-items: center;
  justify-content: center; background: #0A0A0A; z-index: 100; padding: 20px; }
#pin-gate.hidden { display: none; }
.pin-logo { width: min(280px, 80vw); height: auto; object-fit: contain; }
.pin-title { font-size: 18px; font-weight: 600; margin: -22px 0 22px; }
#pin-input { font-size: 28px; letter-spacing: 6px; text-align: center; width: 220px; padding: 12px;
  border-radius: 10px; border: 2px solid #2A2A2A; background: #1A1A1A; color: #FFFFFF; margin-bottom: 14px; }
#pin-input:focus { outline: none; border-color: #0066FF; }
#pin-submit { font-size: 16px; font-weight: 600; padding: 12px 32px; min-height: 44px; border-radius: 10px;
  border: none; background: #0066FF; color: #fff; cursor: pointer; margin-bottom: 10px; }
#pin-error { color: #CC3333; font-size: 13px; min-height: 18px; }

#app { display: flex; height: 100%; }
#app.hidden { display: none; }
#sidebar { width: 190px; flex-shrink: 0; background: #161616; border-right: 1px solid #2A2A2A;
  display: flex; flex-direction: column; padding: 20px 14px; }
#logo { width: 100%; height: auto; object-fit: contain; }
#logo-title { text-align: center; font-weight: 700; font-size: 15px; margin: -20px 0 0; }
#logo-sub { text-align: center; font-size: 12px; color: #A0A0A0; margin: 0 0 20px; }
nav { display: flex; flex-direction: column; gap: 6px; }
.nav-btn { padding: 12px 14px; min-height: 44px; border-radius: 8px; border: none; background: transparent;
  color: #A0A0A0; font-size: 15px; font-weight: 500; text-align: left; cursor: pointer; }
.nav-btn.active { background: rgba(0,102,255,0.15); color: #FFFFFF; font-weight: 600; }

/* Each page is a flex column: its top controls (flex-shrink: 0) stay fixed in place, and only
   the *-wrap region below them scrolls (min-height: 0 is required here — without it a flex
   child ignores overflow and just grows the whole page instead of scrolling internally). */
#main { flex: 1; min-width: 0; padding: 18px; display: flex; flex-direction: column; min-height: 0; }
.page { display: none; }
.page.active { display: flex; flex-direction: column; flex: 1; min-height: 0; min-width: 0; }

#cue-transport { flex-shrink: 0; display: flex; gap: 10px; margin-bottom: 16px; }
#cue-transport button { flex: 1; min-height: 56px; font-size: 17px; font-weight: 600; border-radius: 10px;
  border: 2px solid #2A2A2A; background: #1A1A1A; color: #FFFFFF; cursor: pointer; }
#cue-transport button:active { background: #0066FF; border-color: #0066FF; }
#cue-list-wrap { flex: 1; min-height: 0; overflow-y: auto; }

.cue-row { display: flex; align-items: center; gap: 12px; padding: 12px 14px; margin-bottom: 6px;
  border-radius: 10px; border: 2px solid #2A2A2A; background: #1A1A1A; cursor: pointer; min-height: 48px; }
.cue-row.active { border-color: #0066FF; background: rgba(0,102,255,0.12); }
.cue-num { font-family: ui-monospace, monospace; font-weight: 700; font-size: 16px; color: #4A9EFF; min-width: 34px; }
.cue-label { flex: 1; font-size: 15px; color: #E0E0E0; overflow: hidden; text-overflow: ellipsis; white-space: nowrap; }
.cue-icons { display: flex; gap: 5px; align-items: center; }
.cue-icons img { width: 16px; height: 16px; object-fit: contain; opacity: 0.9; }

#mixer-strips-wrap { flex: 1; min-height: 0; overflow-y: auto; }
#mixer-strips { display: flex; flex-wrap: wrap; gap: 10px; padding-bottom: 4px; }
.strip { width: 84px; background: #181818; border: 1px solid #2A2A2A; border-radius: 10px; padding: 8px;
  display: flex; flex-direction: column; align-items: center; }
.strip-name { font-size: 12px; text-align: center; color: #E0E0E0; min-height: 30px; display: flex;
  align-items: center; justify-content: center; }
.strip-mute { width: 100%; min-height: 40px; border-radius: 6px; border: none; background: #2A2A2A;
  color: #E0E0E0; font-size: 12px; font-weight: 600; margin: 6px 0; cursor: pointer; }
.strip-mute.on { background: #CC3333; color: #fff; }
.strip-fader-wrap { height: 160px; display: flex; align-items: center; justify-content: center; }
.strip-fader { -webkit-appearance: slider-vertical; writing-mode: vertical-lr; direction: rtl; width: 32px; height: 150px; }
.strip-db { font-size: 11px; color: #4A9EFF; margin: 6px 0; font-family: ui-monospace, monospace; }
.strip-select { width: 100%; min-height: 34px; border-radius: 6px; border: none; background: #2A2A2A;
  color: #E0E0E0; font-size: 12px; font-weight: 600; cursor: pointer; }
.strip-select.on { background: #2E9E44; color: #fff; }

#mixer-actions { flex-shrink: 0; display: flex; flex-wrap: wrap; gap: 10px; margin-bottom: 16px; }
#mixer-actions button { flex: 1; min-width: 130px; min-height: 48px; border-radius: 10px;
  border: 2px solid #2A2A2A; background: #1A1A1A; color: #FFFFFF; font-size: 14px; font-weight: 600; cursor: pointer; }
#mixer-actions button:active { border-color: #0066FF; }

#conn-status { position: fixed; bottom: 8px; right: 10px; display: flex; align-items: center; gap: 6px;
  font-size: 11px; color: #A0A0A0; background: rgba(0,0,0,0.5); padding: 4px 8px; border-radius: 12px; z-index: 50; }
#conn-dot { width: 8px; height: 8px; border-radius: 50%; background: #888; }
#conn-dot.connected { background: #6bff6b; }
#conn-dot.connecting { background: #ffcc00; animation: blink 1s infinite; }
#conn-dot.disconnected { background: #ff4444; }
@keyframes blink { 50% { opacity: 0.3; } }

@media (max-width: 700px) {
  #app { flex-direction: column; }
  #sidebar { width: 100%; flex-direction: row; align-items: center; padding: 10px 14px; gap: 10px; }
  #logo { width: 68px; height: 68px; margin: 0; }
  #logo-title, #logo-sub { display: none; }
  nav { flex-direction: row; flex: 1; }
  .nav-btn { flex: 1; text-align: center; }
}

/* Stage Plot — tablet size (768px) and bigger only; on a phone-width viewport the nav button
   stays hidden and the page is unreachable, per spec. */
.nav-btn.stageplot-btn { display: none; }
@media (min-width: 768px) {
  .nav-btn.stageplot-btn { display: block; }
}

/* min-width: 0 matters here for the same reason min-height: 0 matters on .page.active above — a
   flex item's content (the canvas, which can be wider than the viewport) otherwise sets a min
   intrinsic width floor that overflows the whole page horizontally instead of scrolling inside
   this box. */
#stageplot-wrap { flex: 1; min-width: 0; min-height: 0; overflow: auto; position: relative; background: #050505;
  border-radius: 10px; border: 1px solid #2A2A2A; }
#stageplot-canvas { position: relative; }
.sp-bg { position: absolute; left: 0; top: 0; display: block; max-width: none; pointer-events: none; }
.sp-element, .sp-pixel { position: absolute; pointer-events: none; object-fit: contain; }
.sp-fixture { position: absolute; width: 26px; height: 26px; margin: -13px 0 0 -13px; border-radius: 50%;
  background: #0066FF; border: 2px solid #fff; cursor: pointer; box-shadow: 0 0 0 2px rgba(0,0,0,0.6); }
.sp-fixture.selected { background: #FFCC00; border-color: #FFCC00; box-shadow: 0 0 0 3px rgba(255,204,0,0.45); }
#stageplot-empty { position: absolute; inset: 0; display: none; align-items: center; justify-content: center;
  color: #888; font-size: 14px; text-align: center; padding: 20px; }

/* Sits below the stage plot, in normal page flow (not an overlay) — #stageplot-wrap's flex:1
   shrinks to make room whenever this is open. */
#fixture-panel { display: none; flex-direction: column; flex-shrink: 0; max-height: 46%; margin-top: 12px;
  background: #161616; border: 1px solid #2A2A2A; border-radius: 10px; overflow: hidden; }
#fixture-panel.open { display: flex; }
#fixture-panel-header { flex-shrink: 0; display: flex; align-items: center; justify-content: space-between;
  padding: 12px 16px; border-bottom: 1px solid #2A2A2A; }
#fixture-panel-title { font-size: 15px; font-weight: 700; color: #E0E0E0; }
#fixture-panel-chan { display: flex; align-items: baseline; gap: 10px; margin-top: 2px; }
#fixture-panel-chan-num { font-size: 44px; font-weight: 800; line-height: 1; color: #4A9EFF;
  font-family: ui-monospace, monospace; }
#fixture-panel-universe { font-size: 13px; color: #A0A0A0; }
#fixture-panel-close { min-width: 36px; min-height: 36px; border-radius: 8px; border: none; background: #2A2A2A;
  color: #fff; font-size: 15px; cursor: pointer; align-self: flex-start; }
#fixture-channels { flex: 1; min-height: 0; overflow-y: auto; padding: 14px 16px; }
.ch-row { margin-bottom: 18px; }
.ch-row-label { display: flex; justify-content: space-between; font-size: 12px; color: #A0A0A0; margin-bottom: 6px; }
.ch-row-value { color: #4A9EFF; font-family: ui-monospace, monospace; font-weight: 600; }
.ch-row input[type=range] { width: 100%; height: 30px; }
</style>
</head>
<body>

<div id="pin-gate">
  <img src="/logo" class="pin-logo" onerror="this.style.display='none'">
  <div class="pin-title">CueDirector Remote</div>
  <input id="pin-input" type="tel" inputmode="numeric" maxlength="8" placeholder="PIN" autocomplete="off">
  <button id="pin-submit">Connect</button>
  <div id="pin-error"></div>
</div>

<div id="app" class="hidden">
  <div id="sidebar">
    <img src="/logo" id="logo" onerror="this.style.display='none'">
    <div id="logo-title">CueDirector</div>
    <div id="logo-sub">Remote</div>
    <nav>
      <button class="nav-btn active" data-page="cuelist">Cue List</button>
      <button class="nav-btn" data-page="mixer">Mixer</button>
      <button class="nav-btn stageplot-btn" data-page="stageplot">Stage Plot</button>
    </nav>
  </div>
  <div id="main">
    <section id="page-cuelist" class="page active">
      <div id="cue-transport">
        <button id="prev-cue">&#9664; Previous</button>
        <button id="next-cue">Next &#9654;</button>
      </div>
      <div id="cue-list-wrap"><div id="cue-list"></div></div>
    </section>
    <section id="page-mixer" class="page">
      <div id="mixer-actions">
        <button id="unselect-all">Unselect All</button>
        <button id="select-ensemble">Ensemble</button>
        <button id="volume-down">Volume Down</button>
        <button id="volume-up">Volume Up</button>
      </div>
      <div id="mixer-strips-wrap"><div id="mixer-strips"></div></div>
    </section>
    <section id="page-stageplot" class="page">
      <div id="stageplot-wrap">
        <div id="stageplot-canvas"></div>
        <div id="stageplot-empty">No stage plot graphics yet.</div>
      </div>
      <div id="fixture-panel">
        <div id="fixture-panel-header">
          <div>
            <div id="fixture-panel-title"></div>
            <div id="fixture-panel-chan">
              <span id="fixture-panel-chan-num"></span>
              <span id="fixture-panel-universe"></span>
            </div>
          </div>
          <button id="fixture-panel-close">&#10005;</button>
        </div>
        <div id="fixture-channels"></div>
      </div>
    </section>
  </div>
</div>

<div id="conn-status"><span id="conn-dot"></span><span id="conn-text">connecting</span></div>

<script>
(function() {
  var STORAGE_KEY = 'cuedirector_remote_pin';
  var ws = null;
  var reconnectTimer = null;
  var pendingPin = null;
  var lastTriedPin = null;
  var cues = [];
  var activeCueId = null;
  var channels = {};
  var stagePlot = { backgroundUrl: null, canvasWidth: 800, canvasHeight: 500, elements: [], fixtures: [], pixelStrands: [] };
  var selectedFixtureId = null;

  var pinGate = document.getElementById('pin-gate');
  var app = document.getElementById('app');
  var pinInput = document.getElementById('pin-input');
  var pinError = document.getElementById('pin-error');

  function setConnStatus(state) {
    document.getElementById('conn-dot').className = state;
    document.getElementById('conn-text').textContent = state;
  }

  function connect() {
    setConnStatus('connecting');
    var proto = location.protocol === 'https:' ? 'wss' : 'ws';
    ws = new WebSocket(proto + '://' + location.host + '/ws');
    ws.onopen = function() {
      setConnStatus('connected');
      if (reconnectTimer) { clearTimeout(reconnectTimer); reconnectTimer = null; }
      var pin = pendingPin || localStorage.getItem(STORAGE_KEY);
      if (pin) tryAuth(pin);
    };
    ws.onmessage = function(e) {
      var m;
      try { m = JSON.parse(e.data); } catch (err) { return; }
      handleMessage(m);
    };
    ws.onclose = function() {
      setConnStatus('disconnected');
      reconnectTimer = setTimeout(connect, 2000);
    };
    ws.onerror = function() { try { ws.close(); } catch (err) {} };
  }

  function send(obj) {
    if (ws && ws.readyState === WebSocket.OPEN) ws.send(JSON.stringify(obj));
  }
  function tryAuth(pin) {
    lastTriedPin = pin;
    send({ type: 'auth', pin: pin });
  }

  function handleMessage(m) {
    if (m.type === 'authResult') {
      if (m.ok) {
        if (lastTriedPin) localStorage.setItem(STORAGE_KEY, lastTriedPin);
        pinGate.classList.add('hidden');
        app.classList.remove('hidden');
        pinError.textContent = '';
      } else {
        localStorage.removeItem(STORAGE_KEY);
        pinGate.classList.remove('hidden');
        app.classList.add('hidden');
        pinError.textContent = 'Incorrect PIN';
      }
    } else if (m.type === 'cueListSnapshot') {
      cues = m.cues;
      activeCueId = m.activeCueId;
      renderCueList();
    } else if (m.type === 'activeCueChanged') {
      activeCueId = m.cueId;
      renderCueList();
    } else if (m.type === 'mixerInit') {
      channels = {};
      m.channels.forEach(function(c) {
        channels[c.id] = { name: c.name, ensemble: c.ensemble, value: 0.75, muted: false, selected: false };
      });
      renderMixer();
    } else if (m.type === 'faderChanged') {
      if (channels[m.channelId]) { channels[m.channelId].value = m.value; updateStripFader(m.channelId); }
    } else if (m.type === 'muteChanged') {
      if (channels[m.channelId]) { channels[m.channelId].muted = m.muted; updateStripMute(m.channelId); }
    } else if (m.type === 'stagePlotSnapshot') {
      stagePlot = m;
      renderStagePlot();
    } else if (m.type === 'fixtureDetail') {
      renderFixtureDetail(m);
    }
  }

  // dB curve ported from X32Service.FloatToDb/DbToFloat — 4-segment piecewise, verified against
  // the same protocol reference the desktop app uses. Keep this in sync with that file.
  function lerp(x, x0, x1, y0, y1) { return y0 + (x - x0) / (x1 - x0) * (y1 - y0); }
  function floatToDb(f) {
    if (f <= 0) return -Infinity;
    if (f <= 0.0625) return lerp(f, 0, 0.0625, -90, -60);
    if (f <= 0.25) return lerp(f, 0.0625, 0.25, -60, -30);
    if (f <= 0.5) return lerp(f, 0.25, 0.5, -30, -10);
    return lerp(Math.min(f, 1), 0.5, 1.0, -10, 10);
  }
  function dbToFloat(db) {
    if (db === -Infinity || db <= -90) return 0;
    if (db <= -60) return lerp(db, -90, -60, 0, 0.0625);
    if (db <= -30) return lerp(db, -60, -30, 0.0625, 0.25);
    if (db <= -10) return lerp(db, -30, -10, 0.25, 0.5);
    return Math.min(1, Math.max(0.5, lerp(db, -10, 10, 0.5, 1.0)));
  }
  function formatDb(db) {
    if (db === -Infinity) return '-∞';
    return (db >= 0 ? '+' : '') + db.toFixed(1);
  }
  function escapeHtml(s) {
    var d = document.createElement('div');
    d.textContent = s || '';
    return d.innerHTML;
  }

  // ── Cue List page ────────────────────────────────────────────────────
  function renderCueList() {
    var list = document.getElementById('cue-list');
    list.innerHTML = '';
    cues.forEach(function(c) {
      var row = document.createElement('div');
      row.className = 'cue-row' + (c.id === activeCueId ? ' active' : '');
      row.innerHTML = '<div class="cue-num">' + escapeHtml(c.number) + '</div>' +
        '<div class="cue-label">' + escapeHtml(c.label) + '</div>' +
        '<div class="cue-icons">' + cueIcons(c) + '</div>';
      row.onclick = function() { send({ type: 'jumpToCue', cueId: c.id }); };
      list.appendChild(row);
    });
  }
  function cueIcons(c) {
    var s = '';
    if (c.lights) s += '<img src="/icons/lights" alt="Lights">';
    if (c.audio) s += '<img src="/icons/audio" alt="Audio">';
    if (c.video) s += '<img src="/icons/video" alt="Video">';
    if (c.timeline) s += '<img src="/icons/timeline" alt="Timeline">';
    if (c.fx) s += '<img src="/icons/fx" alt="Mics">';
    if (c.ptz) s += '<img src="/icons/ptz" alt="PTZ">';
    return s;
  }
  document.getElementById('next-cue').onclick = function() { send({ type: 'nextCue' }); };
  document.getElementById('prev-cue').onclick = function() { send({ type: 'prevCue' }); };

  // ── Mixer page ───────────────────────────────────────────────────────
  function renderMixer() {
    var wrap = document.getElementById('mixer-strips');
    wrap.innerHTML = '';
    Object.keys(channels).forEach(function(id) {
      var ch = channels[id];
      var strip = document.createElement('div');
      strip.className = 'strip';
      strip.dataset.id = id;
      strip.innerHTML =
        '<div class="strip-name">' + escapeHtml(ch.name) + '</div>' +
        '<button class="strip-mute" data-role="mute">Mute</button>' +
        '<div class="strip-fader-wrap"><input type="range" class="strip-fader" data-role="fader" min="0" max="1" step="0.001"></div>' +
        '<div class="strip-db" data-role="db">-∞</div>' +
        '<button class="strip-select" data-role="select">Select</button>';
      wrap.appendChild(strip);

      var fader = strip.querySelector('[data-role="fader"]');
      fader.value = ch.value;
      fader.addEventListener('input', function() {
        var v = parseFloat(fader.value);
        channels[id].value = v;
        strip.querySelector('[data-role="db"]').textContent = formatDb(floatToDb(v));
        send({ type: 'setFader', channelId: id, value: v });
      });

      strip.querySelector('[data-role="mute"]').onclick = function() {
        var muted = !channels[id].muted;
        channels[id].muted = muted;
        updateStripMute(id);
        send({ type: 'setMute', channelId: id, muted: muted });
      };

      strip.querySelector('[data-role="select"]').onclick = function() {
        channels[id].selected = !channels[id].selected;
        updateStripSelect(id);
      };

      updateStripFader(id);
      updateStripMute(id);
      updateStripSelect(id);
    });
  }
  function stripEl(id) { return document.querySelector('.strip[data-id="' + id + '"]'); }
  function updateStripFader(id) {
    var el = stripEl(id); if (!el) return;
    var ch = channels[id];
    el.querySelector('[data-role="fader"]').value = ch.value;
    el.querySelector('[data-role="db"]').textContent = formatDb(floatToDb(ch.value));
  }
  function updateStripMute(id) {
    var el = stripEl(id); if (!el) return;
    el.querySelector('[data-role="mute"]').classList.toggle('on', channels[id].muted);
  }
  function updateStripSelect(id) {
    var el = stripEl(id); if (!el) return;
    el.querySelector('[data-role="select"]').classList.toggle('on', channels[id].selected);
  }

  document.getElementById('unselect-all').onclick = function() {
    Object.keys(channels).forEach(function(id) { channels[id].selected = false; updateStripSelect(id); });
  };
  document.getElementById('select-ensemble').onclick = function() {
    Object.keys(channels).forEach(function(id) { channels[id].selected = channels[id].ensemble; updateStripSelect(id); });
  };
  function nudgeSelected(deltaDb) {
    Object.keys(channels).forEach(function(id) {
      if (!channels[id].selected) return;
      var currentDb = floatToDb(channels[id].value);
      var newDb = currentDb === -Infinity ? -90 + deltaDb : currentDb + deltaDb;
      var newValue = dbToFloat(newDb);
      channels[id].value = newValue;
      updateStripFader(id);
      send({ type: 'setFader', channelId: id, value: newValue });
    });
  }
  document.getElementById('volume-up').onclick = function() { nudgeSelected(3.0); };
  document.getElementById('volume-down').onclick = function() { nudgeSelected(-3.0); };

  // ── Stage Plot page ──────────────────────────────────────────────────
  // Renders the same background image + decorative graphics + placed fixtures/pixel strands
  // the desktop's live Stage Plot shows, at whatever scale fits the available viewport — server
  // coordinates are in the background image's native pixel space (or an 800x500 default space
  // when there's no background), so everything here is just "coordinate * scale".
  function renderStagePlot() {
    var wrap   = document.getElementById('stageplot-wrap');
    var canvas = document.getElementById('stageplot-canvas');
    var empty  = document.getElementById('stageplot-empty');
    canvas.innerHTML = '';

    var hasContent = !!stagePlot.backgroundUrl ||
      (stagePlot.elements && stagePlot.elements.length) ||
      (stagePlot.fixtures && stagePlot.fixtures.length) ||
      (stagePlot.pixelStrands && stagePlot.pixelStrands.length);
    empty.style.display = hasContent ? 'none' : 'flex';
    if (!hasContent) return;

    function layout(nativeW, nativeH) {
      var scale = Math.min(wrap.clientWidth / nativeW, wrap.clientHeight / nativeH, 1) || 1;
      canvas.style.width  = (nativeW * scale) + 'px';
      canvas.style.height = (nativeH * scale) + 'px';

      (stagePlot.elements || []).forEach(function(el) {
        var img = document.createElement('img');
        img.className = 'sp-element';
        img.src = el.iconUrl;
        img.style.width  = (el.width  * scale) + 'px';
        img.style.height = (el.height * scale) + 'px';
        img.style.left = ((el.x - el.width  / 2) * scale) + 'px';
        img.style.top  = ((el.y - el.height / 2) * scale) + 'px';
        img.style.transform = 'scale(' + (el.flipH ? -1 : 1) + ',' + (el.flipV ? -1 : 1) + ') rotate(' + el.rotation + 'deg)';
        canvas.appendChild(img);
      });

      (stagePlot.pixelStrands || []).forEach(function(ps) {
        var sz = 32;
        var img = document.createElement('img');
        img.className = 'sp-pixel';
        img.src = ps.iconUrl;
        img.title = ps.name;
        img.style.width  = (sz * scale) + 'px';
        img.style.height = (sz * scale) + 'px';
        img.style.left = ((ps.x - sz / 2) * scale) + 'px';
        img.style.top  = ((ps.y - sz / 2) * scale) + 'px';
        canvas.appendChild(img);
      });

      (stagePlot.fixtures || []).forEach(function(fx) {
        var dot = document.createElement('div');
        dot.className = 'sp-fixture' + (fx.id === selectedFixtureId ? ' selected' : '');
        dot.style.left = (fx.x * scale) + 'px';
        dot.style.top  = (fx.y * scale) + 'px';
        dot.title = fx.name;
        dot.onclick = function() { selectFixture(fx.id); };
        canvas.appendChild(dot);
      });
    }

    if (stagePlot.backgroundUrl) {
      var bg = new Image();
      bg.className = 'sp-bg';
      bg.onload = function() {
        canvas.insertBefore(bg, canvas.firstChild);
        layout(bg.naturalWidth, bg.naturalHeight);
      };
      bg.onerror = function() { layout(stagePlot.canvasWidth, stagePlot.canvasHeight); };
      bg.src = stagePlot.backgroundUrl;
    } else {
      layout(stagePlot.canvasWidth, stagePlot.canvasHeight);
    }
  }

  // Only one fixture may be selected at a time — picking a new one (or the same one again) just
  // re-requests its detail; deselecting only happens via the panel's own close button, so a
  // fixture stays highlighted (and its sliders live) while you look elsewhere on the plot.
  function selectFixture(id) {
    selectedFixtureId = id;
    renderStagePlot();
    send({ type: 'selectFixture', fixtureId: id });
  }

  function closeFixturePanel() {
    selectedFixtureId = null;
    document.getElementById('fixture-panel').classList.remove('open');
    renderStagePlot();
  }
  document.getElementById('fixture-panel-close').onclick = closeFixturePanel;

  function renderFixtureDetail(m) {
    // A late response for a fixture the user has since deselected/switched away from — drop it
    // rather than pop the panel back open.
    if (m.fixtureId !== selectedFixtureId) return;

    document.getElementById('fixture-panel-title').textContent = m.name;
    document.getElementById('fixture-panel-chan-num').textContent = m.startAddress;
    document.getElementById('fixture-panel-universe').textContent = 'Universe ' + m.universe;

    var wrap = document.getElementById('fixture-channels');
    wrap.innerHTML = '';
    m.channels.forEach(function(ch) {
      var row = document.createElement('div');
      row.className = 'ch-row';
      row.innerHTML =
        '<div class="ch-row-label"><span>' + escapeHtml(ch.name) + '</span>' +
        '<span class="ch-row-value" data-role="val">' + ch.value + '</span></div>' +
        '<input type="range" min="' + ch.rangeStart + '" max="' + ch.rangeEnd + '" value="' + ch.value + '">';
      var input = row.querySelector('input');
      var valEl = row.querySelector('[data-role="val"]');
      input.addEventListener('input', function() {
        var v = parseInt(input.value, 10);
        valEl.textContent = v;
        sendChannelThrottled(m.fixtureId, ch.offset, v);
      });
      wrap.appendChild(row);
    });

    document.getElementById('fixture-panel').classList.add('open');
  }

  // Coalesces rapid slider drags (possibly across several channels, e.g. dragging Pan then Tilt
  // in quick succession) into one send per ~50ms, same flooding concern the desktop's own DMX
  // preview flush addresses.
  var pendingChannels = {};
  var pendingChannelFixtureId = null;
  var channelSendTimer = null;
  function sendChannelThrottled(fixtureId, offset, value) {
    pendingChannelFixtureId = fixtureId;
    pendingChannels[offset] = value;
    if (channelSendTimer) return;
    channelSendTimer = setTimeout(function() {
      channelSendTimer = null;
      var offs = Object.keys(pendingChannels);
      offs.forEach(function(off) {
        send({ type: 'setDmxChannel', fixtureId: pendingChannelFixtureId, channelOffset: parseInt(off, 10), dmxValue: pendingChannels[off] });
      });
      pendingChannels = {};
    }, 50);
  }

  window.addEventListener('resize', function() {
    if (document.getElementById('page-stageplot').classList.contains('active')) {
      renderStagePlot();
      // Below tablet size the nav button itself is hidden by CSS — bounce back to Cue List
      // rather than strand the user on a page they can no longer navigate away from via nav.
      if (window.innerWidth < 768) document.querySelector('.nav-btn[data-page="cuelist"]').click();
    }
  });

  // ── Nav ──────────────────────────────────────────────────────────────
  document.querySelectorAll('.nav-btn').forEach(function(btn) {
    btn.onclick = function() {
      document.querySelectorAll('.nav-btn').forEach(function(b) { b.classList.remove('active'); });
      document.querySelectorAll('.page').forEach(function(p) { p.classList.remove('active'); });
      btn.classList.add('active');
      document.getElementById('page-' + btn.dataset.page).classList.add('active');
      if (btn.dataset.page === 'stageplot') {
        send({ type: 'stagePlotRequest' });
        renderStagePlot();
      } else {
        closeFixturePanel();
      }
    };
  });

  // ── PIN gate ─────────────────────────────────────────────────────────
  document.getElementById('pin-submit').onclick = submitPin;
  pinInput.addEventListener('keydown', function(e) { if (e.key === 'Enter') submitPin(); });
  function submitPin() {
    var pin = pinInput.value.trim();
    if (!pin) return;
    pendingPin = pin;
    if (ws && ws.readyState === WebSocket.OPEN) tryAuth(pin);
  }

  connect();
})();
</script>
</body>
</html>
""";
}
