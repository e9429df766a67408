/*
 * Resolves host names and opens TCP connections for HttpClient handlers that go through Use, which
 * routes every connect through ConnectAsync on the Shared instance. ConnectAsync asks the system
 * resolver under a timeout. A host whose system lookup fails is recorded and from then on goes
 * straight to ResolveDohAsync. ResolveDohAsync keeps one shared lookup task per host, and that
 * task races all providers in parallel. The constructor accepts replacement delegates for
 * resolving, HTTPS fetching, connecting and logging. The per-host failure set, lookup cache and
 * log-once set all live in the instance.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace EvreRia
{
    /// <summary>
    /// Name resolution for the launcher's HTTP connections. The machine's own resolver is tried
    /// first; when it fails or does not answer in time, the host is resolved with DNS-over-HTTPS
    /// at Cloudflare and Google, addressed by literal IPs so that nothing else needs resolving.
    /// BRATEVIA_LAUNCHER_DNS=doh goes to DNS-over-HTTPS directly, =none turns the fallback off.
    /// </summary>
    internal sealed class DnsFallback
    {
        /// <summary>Asked in parallel; the first answer with an address wins.</summary>
        public static readonly (string Label, string UrlFormat)[] DefaultProviders =
        {
            ("Cloudflare 1.1.1.1", "https://1.1.1.1/dns-query?name={0}&type=A"),
            ("Google 8.8.8.8", "https://8.8.8.8/resolve?name={0}&type=A"),
            ("Cloudflare 1.0.0.1", "https://1.0.0.1/dns-query?name={0}&type=A"),
            ("Google 8.8.4.4", "https://8.8.4.4/resolve?name={0}&type=A"),
        };

        /// <summary>
        /// The constructor trims this variable's value and compares it case-insensitively with
        /// "doh" and "none".
        /// </summary>
        public const string ForceVariable = "BRATEVIA_LAUNCHER_DNS";

        // Instance behind the handlers' ConnectCallback; its per-host state lasts for the session.
        public static readonly DnsFallback Shared = new DnsFallback();

        /// <summary>Receives the log messages; null discards them.</summary>
        public static Action<string> Log;

        public static SocketsHttpHandler CreateHandler() => Use(new SocketsHttpHandler());

        public static SocketsHttpHandler Use(SocketsHttpHandler handler)
        {
            // This overwrites any ConnectCallback already set, so the handler's own name
            // resolution is bypassed; ctx.DnsEndPoint carries the host and port of the request.
            handler.ConnectCallback = (ctx, ct) => Shared.ConnectAsync(ctx.DnsEndPoint, ct);
            return handler;
        }

        /// <summary>
        /// This plain handler has no ConnectCallback, so DoH requests to literal IPs connect
        /// directly and never recurse into ConnectAsync.
        /// </summary>
        private static readonly HttpClient DohHttp = CreateDohHttp();

        /// <summary>
        /// Wrapping each task in a Lazy makes AskProvidersAsync run once per host even if
        /// concurrent GetOrAdd calls build two entries; all callers for that host await the same
        /// race.
        /// </summary>
        private readonly ConcurrentDictionary<string, Lazy<Task<(IPAddress[] Addresses, string Provider)>>> _doh =
            new ConcurrentDictionary<string, Lazy<Task<(IPAddress[] Addresses, string Provider)>>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Once a host is set here, it skips the system resolver for the rest of the instance's
        /// lifetime, unless the fallback is off. Entries are never cleared.
        /// </summary>
        private readonly ConcurrentDictionary<string, bool> _systemFailed =
            new ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        // Keys already logged: each message is written once.
        private readonly ConcurrentDictionary<string, string> _logged =
            new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Defaults are Dns.GetHostAddressesAsync, an HTTPS GET and a plain TCP connect.
        /// </summary>
        private readonly Func<string, CancellationToken, Task<IPAddress[]>> _system;
        private readonly Func<string, CancellationToken, Task<string>> _dohGet;
        private readonly Func<IPAddress[], int, CancellationToken, Task<Stream>> _connect;
        private readonly (string Label, string UrlFormat)[] _providers;
        private readonly bool _forceDoh, _forceNone;
        private readonly TimeSpan _systemConnectTimeout;
        private readonly Action<string> _log;

        public DnsFallback(
            Func<string, CancellationToken, Task<IPAddress[]>> system = null,
            Func<string, CancellationToken, Task<string>> dohGet = null,
            Func<IPAddress[], int, CancellationToken, Task<Stream>> connect = null,
            (string Label, string UrlFormat)[] providers = null,
            bool? forceDoh = null,
            TimeSpan? systemConnectTimeout = null,
            Action<string> log = null)
        {
            // The default reads the static Log at each call, so assigning Log after construction
            // still takes effect.
            _log = log ?? (line => Log?.Invoke(line));
            _system = system ?? ((h, ct) => Dns.GetHostAddressesAsync(h, ct));
            _dohGet = dohGet ?? DefaultDohGet;
            _connect = connect ?? ConnectTcpAsync;
            _providers = providers ?? DefaultProviders;
            var forced = Environment.GetEnvironmentVariable(ForceVariable)?.Trim();
            _forceDoh = forceDoh ?? string.Equals(forced, "doh", StringComparison.OrdinalIgnoreCase);
            // Passing any forceDoh value ignores the variable entirely. Example: forceDoh:false
            // with BRATEVIA_LAUNCHER_DNS=none leaves both flags false.
            _forceNone = forceDoh == null && string.Equals(forced, "none", StringComparison.OrdinalIgnoreCase);
            // This timeout bounds only the system resolver lookup, not the TCP connect that
            // follows it.
            _systemConnectTimeout = systemConnectTimeout ?? TimeSpan.FromSeconds(10);
        }

        public async ValueTask<Stream> ConnectAsync(DnsEndPoint ep, CancellationToken ct)
        {
            string host = ep.Host;
            bool literal = IPAddress.TryParse(host, out var ip);

            // With forceNone the system path is tried on every call, even for a host that failed
            // before; otherwise a host in _systemFailed skips it, and forceDoh always skips it.
            if (!_forceDoh && (_forceNone || !_systemFailed.ContainsKey(host)))
            {
                if (literal)
                    return await _connect(new[] { ip }, ep.Port, ct);

                try
                {
                    IPAddress[] addrs;
                    using (var cts = CancellationTokenSource.CreateLinkedTokenSource(ct))
                    {
                        // The linked source ends the lookup on either the caller's cancellation or
                        // this timeout, and the catch filter below tells the two apart.
                        cts.CancelAfter(_systemConnectTimeout);
                        addrs = await _system(host, cts.Token);
                    }
                    // An empty answer is not recorded as a failure; control falls through to the
                    // forceNone check or to DoH.
                    if (addrs.Length > 0)
                    {
                        Write($"system@{host}", $"dns: {host} -> {Join(addrs)} (the machine's own resolver answered)");
                        // _connect runs inside the try, so a SocketException while connecting is
                        // handled by the catch below. The host is then recorded as a system
                        // failure and retried through DoH.
                        return await _connect(addrs, ep.Port, ct);
                    }
                }
                catch (Exception ex) when (ex is SocketException || (ex is OperationCanceledException && !ct.IsCancellationRequested))
                {
                    // Only the own timeout counts as a failure; the caller's cancellation is passed on.
                    string msg = ex is OperationCanceledException ? $"no answer in {_systemConnectTimeout.TotalSeconds:0}s" : Short(ex);
                    _systemFailed[host] = true;
                    Write($"system@{host}", $"dns: {host} -> system resolver failed ({msg}), another resolver takes over for it");
                }
                catch (ArgumentException ex)
                {
                    // ArgumentException is raised, for example, for a host name the system
                    // resolver rejects.
                    _systemFailed[host] = true;
                    Write($"system@{host}", $"dns: {host} -> system resolver failed ({ex.Message}), another resolver takes over for it");
                }
            }

            if (_forceNone)
                throw new SocketException((int)SocketError.HostNotFound, host + " could not be resolved");
            // A literal address reaches here only with forceDoh, and it is connected directly
            // without any lookup.
            if (literal)
                return await _connect(new[] { ip }, ep.Port, ct);

            // When every provider fails, this throws SocketException HostNotFound.
            var (dohAddrs, provider) = await ResolveDohAsync(host, ct);
            Write($"dns@{host}", $"dns: {host} -> {Join(dohAddrs)} via {provider}");
            return await _connect(dohAddrs, ep.Port, ct);
        }

        public async Task<(IPAddress[] Addresses, string Provider)> ResolveDohAsync(string host, CancellationToken ct)
        {
            // The factory receives h so that the lambda does not capture host.
            var lazy = _doh.GetOrAdd(host, h => new Lazy<Task<(IPAddress[], string)>>(() => AskProvidersAsync(h)));
            try
            {
                // WaitAsync stops only this caller's wait; the shared lookup keeps running under
                // its own 12-second limit.
                return await lazy.Value.WaitAsync(ct);
            }
            catch (Exception ex) when (ex is OperationCanceledException ? !ct.IsCancellationRequested : true)
            {
                // Failures leave the cache so a later call asks again; the caller's own cancellation keeps a running lookup.
                _doh.TryRemove(new KeyValuePair<string, Lazy<Task<(IPAddress[], string)>>>(host, lazy));
                throw;
            }
        }

        private async Task<(IPAddress[] Addresses, string Provider)> AskProvidersAsync(string host)
        {
            // The shared task has its own budget because several callers with different tokens may
            // await it.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(12));
            var pending = _providers.Select(p => AskOneAsync(p, host, cts.Token)).ToList();
            var errors = new List<string>();

            while (pending.Count > 0)
            {
                // Awaiting done never throws, because AskOneAsync turns every exception into an
                // error text.
                var done = await Task.WhenAny(pending);
                pending.Remove(done);
                var (label, addrs, err) = await done;
                if (addrs != null && addrs.Length > 0)
                {
                    // Cancelling aborts the slower providers' requests, and their results are
                    // never read.
                    cts.Cancel();
                    return (addrs, label);
                }
                errors.Add(label + ": " + err);
            }

            // This goes to _log rather than Write, so each failed lookup is logged; failures leave
            // the cache, so a later call retries and logs again.
            string msg = $"dns: {host}: DNS-over-HTTPS failed too ({string.Join("; ", errors)})";
            _log(msg);
            throw new SocketException((int)SocketError.HostNotFound, host + " could not be resolved (system DNS and DNS-over-HTTPS)");
        }

        private async Task<(string Label, IPAddress[] Addresses, string Error)> AskOneAsync(
            (string Label, string UrlFormat) p, string host, CancellationToken ct)
        {
            try
            {
                // The escaped host fills the {0} placeholder of the provider's URL format.
                var json = await _dohGet(string.Format(p.UrlFormat, Uri.EscapeDataString(host)), ct);
                var addrs = ParseDohJson(json);
                // An answer with no usable address counts as that provider's failure.
                return (p.Label, addrs, addrs.Length == 0 ? "no address in the answer" : null);
            }
            catch (Exception ex)
            {
                return (p.Label, null, Short(ex));
            }
        }

        /// <summary>
        /// Dns-json answer: Status 0 = NOERROR, anything else yields nothing; only A records
        /// (type 1) with IPv4 addresses, without duplicates.
        /// </summary>
        public static IPAddress[] ParseDohJson(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return Array.Empty<IPAddress>();
            try
            {
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object) return Array.Empty<IPAddress>();

                // A Status that is not a number, or is non-zero, yields no addresses; a number
                // outside the int range makes GetInt32 throw FormatException, which is caught
                // below.
                if (!root.TryGetProperty("Status", out var status)
                    || status.ValueKind != JsonValueKind.Number
                    || status.GetInt32() != 0)
                    return Array.Empty<IPAddress>();

                if (!root.TryGetProperty("Answer", out var answer) || answer.ValueKind != JsonValueKind.Array)
                    return Array.Empty<IPAddress>();

                var list = new List<IPAddress>();
                foreach (var r in answer.EnumerateArray())
                {
                    if (r.ValueKind != JsonValueKind.Object) continue;
                    // Only records of type 1 are kept, so CNAME entries in the chain are skipped.
                    if (!r.TryGetProperty("type", out var t) || t.ValueKind != JsonValueKind.Number || t.GetInt32() != 1) continue;
                    if (!r.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.String) continue;
                    // IPv6 addresses and unparsable data strings are dropped.
                    if (!IPAddress.TryParse(data.GetString(), out var ip) || ip.AddressFamily != AddressFamily.InterNetwork) continue;
                    // For example, two records both carrying the same address yield one entry.
                    if (!list.Contains(ip)) list.Add(ip);
                }
                return list.ToArray();
            }
            catch (JsonException) { return Array.Empty<IPAddress>(); }
            catch (InvalidOperationException) { return Array.Empty<IPAddress>(); }
            catch (FormatException) { return Array.Empty<IPAddress>(); }
        }

        private static HttpClient CreateDohHttp()
        {
            // The 8-second connect limit and the 10-second request limit each fit inside the
            // 12-second provider race.
            var http = new HttpClient(new SocketsHttpHandler { ConnectTimeout = TimeSpan.FromSeconds(8) });
            http.Timeout = TimeSpan.FromSeconds(10);
            // This asks for the JSON answer format that ParseDohJson reads.
            http.DefaultRequestHeaders.Accept.ParseAdd("application/dns-json");
            return http;
        }

        private static async Task<string> DefaultDohGet(string url, CancellationToken ct)
        {
            using var resp = await DohHttp.GetAsync(url, ct);
            // A non-success status throws here, and AskOneAsync records it as that provider's
            // error.
            resp.EnsureSuccessStatusCode();
            return await resp.Content.ReadAsStringAsync(ct);
        }

        private static async Task<Stream> ConnectTcpAsync(IPAddress[] addresses, int port, CancellationToken ct)
        {
            var socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
            socket.NoDelay = true;
            try
            {
                // The addresses are tried in turn until one connects or the token cancels.
                await socket.ConnectAsync(addresses, port, ct);
                // ownsSocket means disposing the stream also closes the socket.
                return new NetworkStream(socket, ownsSocket: true);
            }
            catch
            {
                socket.Dispose();
                throw;
            }
        }

        // Each key is logged once per session.
        private void Write(string key, string line)
        {
            // Only the first line per key is logged. For example, if host resolves through the
            // system first, a later system timeout for that host reuses the key system@host and is
            // not logged.
            if (_logged.TryAdd(key, line)) _log(line);
        }

        private static string Join(IPAddress[] a) => string.Join(",", a.Select(x => x.ToString()));

        private static string Short(Exception ex)
        {
            // Socket errors show their SocketError code; other exceptions show their type name.
            if (ex is SocketException se)
                return $"{se.SocketErrorCode}: {se.Message}";
            return ex.GetType().Name + ": " + ex.Message;
        }
    }
}
