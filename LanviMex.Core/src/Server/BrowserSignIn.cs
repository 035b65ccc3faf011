/*
 * Signs in through the browser: SignInAsync makes a PKCE verifier with its SHA-256 challenge and a
 * random state, opens a listener on a free loopback port and passes the browser an authorize URL
 * that redirects back to it. WaitForCode accepts connections until one settles the result. Each
 * connection is handled by HandleConnection, which reads the request line, has ParseCallback
 * classify it and answers with a small HTML page. The code is then exchanged with the verifier for
 * a TokenDto, and the listener is stopped however the call ends.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace LanviMex.Core.Server
{
    // Authorisation-code sign-in with PKCE — the pattern RFC 8252 specifies for native apps. The
    // browser drives login and MFA on the website and the Revit session only ever receives a
    // one-use code, which it exchanges against a loopback redirect on the same machine.
    public sealed class BrowserSignIn
    {
        private readonly LanviMexClient _client;
        private readonly Action<string> _openBrowser;

        /// <summary>
        /// Bounds only the wait for the callback, not the code exchange; it is read once, when
        /// SignInAsync starts that wait.
        /// </summary>
        public TimeSpan Timeout { get; set; } = TimeSpan.FromMinutes(5);

        public BrowserSignIn(LanviMexClient client, Action<string> openBrowser)
        {
            _client = client;
            _openBrowser = openBrowser;
        }

        public async Task<TokenDto> SignInAsync(CancellationToken ct)
        {
            // 32 random bytes become a 43-character base64url verifier; the challenge is the
            // SHA-256 of its ASCII bytes, which also encodes to 43 characters.
            var verifier = RandomUrlSafe(32);
            var challenge = Base64Url(Sha256(Encoding.ASCII.GetBytes(verifier)));
            // 16 bytes give a 22-character state, which ParseCallback requires on the callback.
            var state = RandomUrlSafe(16);

            // Port 0 lets the system pick a free port; binding to loopback keeps out connections
            // from other machines.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                var port = ((IPEndPoint)listener.LocalEndpoint).Port;
                var redirectUri = "http://127.0.0.1:" + port + "/callback";
                // State and challenge are base64url, so only the redirect URI needs escaping.
                var url = _client.ServerUrl + "/addin/authorize?redirect_uri=" + Uri.EscapeDataString(redirectUri)
                          + "&state=" + state + "&code_challenge=" + challenge + "&code_challenge_method=S256";
                _openBrowser(url);

                using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    timeout.CancelAfter(Timeout);
                    var code = await WaitForCode(listener, state, timeout.Token).ConfigureAwait(false);
                    // The exchange gets ct, not timeout.Token, so Timeout stops applying once a
                    // code arrives; the verifier and the same redirect URI go with the code.
                    return await _client.ExchangeCodeAsync(code, verifier, redirectUri, Environment.MachineName, ct)
                        .ConfigureAwait(false);
                }
            }
            finally
            {
                listener.Stop();
            }
        }

        private static async Task<string> WaitForCode(TcpListener listener, string expectedState, CancellationToken ct)
        {
            // Keeps the code exchange from running inline inside the connection handler that
            // completes this source.
            var result = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Cancelling stops the listener so the blocked accept returns.
            using (ct.Register(() =>
            {
                result.TrySetCanceled();
                listener.Stop();
            }))
            {
                // Each connection is handled on its own with a short deadline, so a stray or dead
                // connection to the port cannot stop the real callback from being accepted.
                _ = Task.Run(async () =>
                {
                    // Checked before each accept; after a code arrives, the loop stays in its last
                    // accept until the listener stops.
                    while (!result.Task.IsCompleted)
                    {
                        TcpClient connection;
                        try { connection = await listener.AcceptTcpClientAsync().ConfigureAwait(false); }
                        catch (Exception) { break; }

                        _ = HandleConnection(connection, expectedState, result);
                    }
                });
                try
                {
                    return await result.Task.ConfigureAwait(false);
                }
                catch (TaskCanceledException)
                {
                    // Caller cancellation and timeout both surface as one
                    // OperationCanceledException tied to ct; a Final callback's
                    // InvalidOperationException passes through unchanged.
                    throw new OperationCanceledException("Sign-in was cancelled or timed out.", ct);
                }
            }
        }

        internal static TimeSpan ConnectionTimeout = TimeSpan.FromSeconds(10);

        private static async Task HandleConnection(
            TcpClient connection, string expectedState, TaskCompletionSource<string> result)
        {
            using (connection)
            {
                try
                {
                    var stream = connection.GetStream();
                    var read = ReadRequestLine(stream);
                    var finished = await Task.WhenAny(read, Task.Delay(ConnectionTimeout)).ConfigureAwait(false);
                    if (!ReferenceEquals(finished, read))
                        return;
                    var requestLine = await read.ConfigureAwait(false);
                    var parsed = ParseCallback(requestLine, expectedState);
                    // Every request that reaches here gets a page, 200 for the code and 400
                    // otherwise. The result is set only after the page is written, so a failed
                    // write is swallowed below and sign-in keeps waiting.
                    await Respond(stream, parsed.Ok, parsed.Message).ConfigureAwait(false);

                    if (parsed.Ok) result.TrySetResult(parsed.Code);
                    else if (parsed.Final) result.TrySetException(new InvalidOperationException(parsed.Message));
                    // otherwise: a stray request (favicon, preconnect, a scan) — keep listening
                }
                catch (Exception)
                {
                    // a bad or dead connection must not end the sign-in
                }
            }
        }

        /// <summary>
        /// Ok with Code accepts the callback; Final without Ok ends sign-in with Message; neither
        /// means the request is ignored. Message is also the text of the page sent back.
        /// </summary>
        internal sealed class CallbackResult
        {
            public bool Ok;
            public bool Final;
            public string Code;
            public string Message = "";
        }

        /// <summary>
        /// For "GET /callback?code=abc&amp;state=xyz HTTP/1.1" with expected state "xyz" this
        /// returns Ok with Code "abc"; the path test is a prefix match on the request target.
        /// </summary>
        internal static CallbackResult ParseCallback(string requestLine, string expectedState)
        {
            var parts = requestLine.Split(' ');
            if (parts.Length < 2 || parts[0] != "GET" || !parts[1].StartsWith("/callback", StringComparison.Ordinal))
                return new CallbackResult { Message = "Not the sign-in callback." };

            var queryStart = parts[1].IndexOf('?');
            var query = queryStart < 0 ? "" : parts[1].Substring(queryStart + 1);
            string code = null;
            string state = null;
            foreach (var pair in query.Split('&'))
            {
                var eq = pair.IndexOf('=');
                if (eq <= 0) continue;
                var name = pair.Substring(0, eq);
                // '+' becomes a space before unescaping, so "a+b" reads as "a b" while "%2B" reads
                // as "+".
                var value = Uri.UnescapeDataString(pair.Substring(eq + 1).Replace('+', ' '));
                if (name == "code") code = value;
                else if (name == "state") state = value;
            }

            // A missing or different state is not final, so a tab from an earlier attempt is
            // answered and ignored rather than ending this one.
            if (state != expectedState)
                return new CallbackResult { Message = "This sign-in link is from an earlier attempt. Start signing in again from Revit." };
            // Right state but no code is final: sign-in fails with this message.
            if (string.IsNullOrEmpty(code))
                return new CallbackResult { Final = true, Message = "The server did not send a sign-in code." };
            return new CallbackResult { Ok = true, Code = code, Message = "Revit is signed in to LanviMex. You can close this tab." };
        }

        // A connection may deliver the request line in pieces; read to the end of that line rather
        // than trusting a single read to hold the whole request.
        private static async Task<string> ReadRequestLine(NetworkStream stream)
        {
            var buffer = new byte[8192];
            var sb = new StringBuilder();
            // The size check runs before each read, so the text may reach 16384 plus 8191
            // characters; a closed stream ends the loop early.
            while (sb.Length < 16384)
            {
                var n = await stream.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false);
                if (n == 0) break;
                sb.Append(Encoding.ASCII.GetString(buffer, 0, n));
                if (sb.ToString().Contains("\r\n")) break;
            }
            var text = sb.ToString();
            var end = text.IndexOf("\r\n", StringComparison.Ordinal);
            // Chunks "GET /callback?co" and "de=x HTTP/1.1\r\nHost: ..." give "GET
            // /callback?code=x HTTP/1.1"; a connection closed before sending anything gives "",
            // which ParseCallback rejects.
            return end < 0 ? text : text.Substring(0, end);
        }

        private static async Task Respond(NetworkStream stream, bool ok, string message)
        {
            var html = "<!doctype html><html lang=\"en\"><head><meta charset=\"utf-8\"><title>LanviMex</title>"
                + "<style>body{font-family:'Segoe UI',sans-serif;background:#f6f7f9;color:#1d232c}"
                + "main{max-width:420px;margin:15vh auto;padding:32px;background:#fff;border:1px solid #e2e5ea;border-radius:8px}</style></head>"
                + "<body><main><h1 style=\"font-size:20px;margin:0 0 8px\">" + (ok ? "Signed in" : "Sign-in problem") + "</h1>"
                + "<p>" + WebUtility.HtmlEncode(message) + "</p></main></body></html>";
            var body = Encoding.UTF8.GetBytes(html);
            // Content-Length counts the UTF-8 bytes of the body, not its characters.
            var header = Encoding.ASCII.GetBytes(
                "HTTP/1.1 " + (ok ? "200 OK" : "400 Bad Request") + "\r\n"
                + "Content-Type: text/html; charset=utf-8\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
            await stream.WriteAsync(header, 0, header.Length).ConfigureAwait(false);
            await stream.WriteAsync(body, 0, body.Length).ConfigureAwait(false);
        }

        private static string RandomUrlSafe(int bytes)
        {
            var data = new byte[bytes];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(data);
            }
            return Base64Url(data);
        }

        private static byte[] Sha256(byte[] data)
        {
            using (var sha = SHA256.Create())
            {
                return sha.ComputeHash(data);
            }
        }

        internal static string Base64Url(byte[] data)
        {
            // Bytes FB FF encode to "+/8=" and come out as "-_8"; padding is dropped, so 32 bytes
            // give 43 characters instead of 44.
            return Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }
    }
}
