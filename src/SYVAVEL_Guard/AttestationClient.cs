/*
 * Connects to a protection server, proves the build, install, hardware and manifest with an HMAC
 * under the master secret, and derives a per-session key from the server's session id and a client
 * nonce. Connect must run before any heartbeat: it sets _sessionId and _sessionKey and resets
 * _sequence, which Ping increments and ApplyPolicy requires the server to echo back. Each message
 * goes either as one line over a TCP stream or as one HTTPS POST, depending on whether Transport
 * equals "Https". PingWithReconnect retries heartbeats with reconnects until a grace window ends,
 * and signed policy replies can rewrite blocking flags in the shared GuardSettings.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace BradaLor
{
    internal sealed class AttestationClient : IDisposable
    {
        private readonly GuardSettings _settings;
        private readonly string _manifestHash;
        private readonly string _installId;
        private readonly string _hardwareHash;
        private TcpClient _tcp;
        private StreamReader _reader;
        private StreamWriter _writer;
        private string _sessionId;
        /// <summary>
        /// Stays null until a handshake succeeds; Ping and ReportBlocked test it to decide whether
        /// a session exists.
        /// </summary>
        private byte[] _sessionKey;
        /// <summary>
        /// Reset to 0 by Connect and incremented before every ping, so the first heartbeat of a
        /// session carries 1.
        /// </summary>
        private long _sequence;

        public AttestationClient(GuardSettings settings, string manifestHash, string installId, string hardwareHash)
        {
            _settings = settings;
            _manifestHash = manifestHash;
            _installId = installId;
            _hardwareHash = hardwareHash;
        }

        public void Connect()
        {
            // Drops any earlier stream first so a reconnect does not leave the old socket open.
            DisposeConnection();
            // The client nonce goes into the session key, so the key changes even if the server
            // repeats a session id.
            var nonce = CryptoTools.RandomToken(18);
            var time = CryptoTools.UnixTime();
            // Fields in order: tag, protocol 1, build, install, hardware, manifest, time, nonce;
            // the HMAC hex is appended as the last field.
            var payload = "HELLO|1|" + _settings.BuildId + "|" + _installId + "|" + _hardwareHash + "|" + _manifestHash + "|" + time + "|" + nonce;
            string response;
            if (_settings.Transport.Equals("Https", StringComparison.OrdinalIgnoreCase))
            {
                response = PostHttps(payload + "|" + CryptoTools.HmacHex(GuardSecrets.GetMasterSecret(), payload));
            }
            else
            {
                ConnectTcp();
                _writer.WriteLine(payload + "|" + CryptoTools.HmacHex(GuardSecrets.GetMasterSecret(), payload));
                response = _reader.ReadLine();
            }
            // A null reply (stream closed) becomes an empty array so it fails the check below.
            var parts = response == null ? new string[0] : response.Split('|');
            // The reply must be OK|sessionId|field|mac; the third field is only used as part of
            // the signed text.
            if (parts.Length != 4 || parts[0] != "OK")
                throw new GuardViolation("This client build was not accepted by the protection server.");
            _sessionId = parts[1];
            // Session key = HMAC(master, "SESSION|" + id + "|" + nonce + "|" + installId),
            // computed on both sides.
            _sessionKey = CryptoTools.Hmac(GuardSecrets.GetMasterSecret(), "SESSION|" + _sessionId + "|" + nonce + "|" + _installId);
            // The server's MAC over "OK|id|field" under the new key must equal parts[3] ignoring
            // case, which shows the server also holds the master secret.
            if (!CryptoTools.HmacHex(_sessionKey, string.Join("|", parts, 0, 3)).Equals(parts[3], StringComparison.OrdinalIgnoreCase))
                throw new GuardViolation("The protection server could not be verified.");
            _sequence = 0;
            GuardLog.Write("Attestation session established over " + _settings.Transport + ".");
        }

        private void ConnectTcp()
        {
            _tcp = new TcpClient();
            var connect = _tcp.BeginConnect(_settings.ServerHost, _settings.ServerPort, null, null);
            // Waits at most 8 seconds; on timeout the half-open client stays in _tcp until the
            // next DisposeConnection.
            if (!connect.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(8)))
                throw new GuardViolation("Protection server connection timed out.");
            _tcp.EndConnect(connect);
            _tcp.NoDelay = true;
            _tcp.ReceiveTimeout = 12000;
            _tcp.SendTimeout = 12000;
            // Reader and writer share one network stream; UTF-8 without a BOM keeps preamble bytes
            // off the first line.
            _reader = new StreamReader(_tcp.GetStream(), new System.Text.UTF8Encoding(false));
            _writer = new StreamWriter(_tcp.GetStream(), new System.Text.UTF8Encoding(false));
            // A bare "\n" ending plus AutoFlush sends each message at once as a single line the
            // server can read.
            _writer.NewLine = "\n";
            _writer.AutoFlush = true;
        }

        public void PingWithReconnect(string moduleDigest, int graceSeconds)
        {
            // The window is at least 5 seconds; e.g. graceSeconds 0 still gives 5 seconds.
            var until = DateTime.UtcNow.AddSeconds(Math.Max(5, graceSeconds));
            Exception last = null;
            while (DateTime.UtcNow < until)
            {
                // Success returns at once; after a failure a successful reconnect is only tested
                // by the ping of the next loop pass, and a failed reconnect just becomes the last
                // error.
                try { Ping("OK", moduleDigest); return; }
                catch (Exception ex)
                {
                    last = ex;
                    DisposeConnection();
                    Thread.Sleep(1500);
                    try { Connect(); }
                    catch (Exception reconnect) { last = reconnect; }
                }
            }
            throw new GuardViolation("Protection heartbeat was lost: " + (last == null ? "unknown error" : last.Message));
        }

        public void ReportBlocked(string status)
        {
            // Sends the status with 64 zeros in place of a module digest; errors from Ping
            // propagate to the caller.
            if (_sessionKey != null) Ping(status, new string('0', 64));
        }

        private void Ping(string status, string moduleDigest)
        {
            if (_sessionKey == null) throw new IOException("Protection channel is not connected.");
            // Incremented before sending, so a failed ping still uses up its number.
            _sequence++;
            var time = CryptoTools.UnixTime();
            var payload = "PING|" + _sessionId + "|" + time + "|" + _sequence + "|" + status + "|" + moduleDigest;
            var message = payload + "|" + CryptoTools.HmacHex(_sessionKey, payload);
            string response;
            if (_settings.Transport.Equals("Https", StringComparison.OrdinalIgnoreCase))
            {
                response = PostHttps(message);
            }
            else
            {
                if (_writer == null || _reader == null)
                    throw new IOException("Protection channel is not connected.");
                _writer.WriteLine(message);
                response = _reader.ReadLine();
            }
            // Quick prefix test; the full field checks and signature follow in ApplyPolicy.
            if (response == null || !response.StartsWith("PONG|", StringComparison.Ordinal))
                throw new IOException("Protection server rejected the heartbeat.");
            ApplyPolicy(response);
        }

        private void ApplyPolicy(string response)
        {
            var parts = response.Split('|');
            // A four-part PONG|time|seq|mac is allowed only when policy is not server-managed;
            // otherwise seven parts PONG|time|seq|POLICY|0or1|0or1|mac are required, so with
            // ServerManagedPolicy true a four-part reply gives 4 != 7 and is rejected.
            var signedFields = parts.Length == 4 && !_settings.ServerManagedPolicy ? 3 : 6;
            long serverTime, sequence;
            if (parts.Length != signedFields + 1
                || parts[0] != "PONG"
                || (signedFields == 6 && (parts[3] != "POLICY"
                || (parts[4] != "0" && parts[4] != "1")
                || (parts[5] != "0" && parts[5] != "1")))
                || !long.TryParse(parts[1], out serverTime)
                || serverTime <= 0
                || Math.Abs(CryptoTools.UnixTime() - serverTime) > 180
                || !long.TryParse(parts[2], out sequence)
                || sequence != _sequence
                || !System.Text.RegularExpressions.Regex.IsMatch(parts[signedFields], "^[A-Fa-f0-9]{64}\\z"))
                throw new IOException("Invalid protection policy response.");

            // The MAC covers every field before the last, joined again with '|'.
            var expected = CryptoTools.HmacHex(_sessionKey, string.Join("|", parts, 0, signedFields));
            int difference = 0;
            // Checks all characters instead of stopping at the first mismatch, uppercasing only
            // the received digits; the regex above already guaranteed the received field has 64
            // characters.
            for (int i = 0; i < expected.Length; i++) difference |= expected[i] ^ char.ToUpperInvariant(parts[signedFields][i]);
            if (difference != 0) throw new IOException("Protection policy signature is invalid.");
            // A valid four-part reply confirms the heartbeat but carries no policy.
            if (signedFields == 3) return;

            // Writes into the shared settings object, so later ShouldBlock decisions elsewhere see
            // the server's choice.
            _settings.BlockHackTools = parts[4] == "1";
            _settings.BlockRemoteApps = parts[5] == "1";
            _settings.HasRuntimePolicy = true;
        }

        private string PostHttps(string message)
        {
            // Sets TLS 1.2 process-wide on each call.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            var builder = new UriBuilder("https", _settings.ServerHost, _settings.ServerPort, _settings.ServerPath);
            var body = new System.Text.UTF8Encoding(false).GetBytes(message);
            var request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(builder.Uri);
            request.Method = "POST";
            request.ContentType = "text/plain; charset=utf-8";
            request.UserAgent = "SYVAVEL-Guard/1";
            request.Timeout = 12000;
            request.ReadWriteTimeout = 12000;
            request.ContentLength = body.Length;
            // Sends the body together with the headers instead of waiting for a 100 Continue
            // reply.
            request.ServicePoint.Expect100Continue = false;
            using (var upload = request.GetRequestStream()) upload.Write(body, 0, body.Length);
            using (var response = (System.Net.HttpWebResponse)request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream(), new System.Text.UTF8Encoding(false)))
                return reader.ReadToEnd().Trim();
        }

        public void Dispose()
        {
            DisposeConnection();
        }

        private void DisposeConnection()
        {
            // Each step is guarded separately so one failure does not skip the rest; the session
            // key is kept, so ReportBlocked may still try to send.
            try { if (_writer != null) _writer.Dispose(); } catch { }
            try { if (_reader != null) _reader.Dispose(); } catch { }
            try { if (_tcp != null) _tcp.Close(); } catch { }
            _writer = null;
            _reader = null;
            _tcp = null;
        }
    }
}
