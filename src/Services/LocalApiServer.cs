/*
 * Runs a minimal HTTP/1.1 server on the loopback interface through which a paired client can
 * create notes, open existing notes and pass screenshots to the image editor. Start binds a
 * TcpListener and starts a background accept loop. Each connection gets its own task: HandleAsync
 * reads one request, routes it on method and path prefix, checks the token header against the
 * paired clients in AppSettings, and writes one JSON reply. Pairing is accepted only while the
 * static time window is open and the user confirms a dialog. Work on WPF objects and the note
 * store is marshalled to the application dispatcher.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Notizi.Models;
using Notizi.Views;
using MediaColor = System.Windows.Media.Color;
using MediaFontFamily = System.Windows.Media.FontFamily;
using MediaStretch = System.Windows.Media.Stretch;
using MediaSolidColorBrush = System.Windows.Media.SolidColorBrush;

namespace Notizi.Services
{
    /// <summary>
    /// Lokaler HTTP-Server auf 127.0.0.1 mit Token-Kopplung.
    /// Schnittstellen: /ping, /pair, /note, /screenshot, /open.
    /// </summary>
    public sealed class LocalApiServer : IDisposable
    {
        /// <summary>
        /// Header lookups ignore case because the parsed header dictionary uses OrdinalIgnoreCase.
        /// The name is also sent in the CORS allowed-headers line so that browser clients may
        /// attach it.
        /// </summary>
        private const string TokenHeader = "x-notizi-token";

        /// <summary>
        /// Static, so every server instance shares one pairing window. DateTime.MinValue means
        /// closed, because UtcNow is always later than it.
        /// </summary>
        private static DateTime _pairingOpenUntil = DateTime.MinValue;

        /// <summary>
        /// The listener and its cancellation source are created together in Start and cleared
        /// together in Stop.
        /// </summary>
        private TcpListener? _listener;
        private CancellationTokenSource? _cancellation;

        /// <summary>
        /// Set true once the listener is bound. Set false by Stop or by a failed Start.
        /// </summary>
        public bool IsRunning { get; private set; }
        /// <summary>
        /// Holds the exception message of the last failed Start and is cleared after a successful
        /// one.
        /// </summary>
        public string? LastError { get; private set; }

        /// <summary>
        /// Recomputed on every read, so the window closes by itself at the deadline without any
        /// timer.
        /// </summary>
        public static bool PairingOpen => DateTime.UtcNow < _pairingOpenUntil;
        /// <summary>
        /// Example: a 2-minute window read 30 seconds after opening gives about 90 seconds. Once
        /// closed it reports zero, never a negative span.
        /// </summary>
        public static TimeSpan PairingRemaining => PairingOpen ? _pairingOpenUntil - DateTime.UtcNow : TimeSpan.Zero;

        /// <summary>
        /// Replaces any earlier deadline instead of adding to it, so a second call measures the
        /// duration from now.
        /// </summary>
        public static void OpenPairingWindow(TimeSpan duration)
        {
            _pairingOpenUntil = DateTime.UtcNow + duration;
        }

        /// <summary>
        /// Called after a successful pairing, so later pair requests fail the PairingOpen check
        /// until the window is opened again.
        /// </summary>
        public static void ClosePairingWindow()
        {
            _pairingOpenUntil = DateTime.MinValue;
        }

        public void Start()
        {
            // Stopping first releases any earlier socket and loop, so calling Start again rebinds
            // with the current settings. If the API is disabled, the server simply stays stopped.
            Stop();
            if (!AppSettings.Current.LocalApiEnabled) return;
            try
            {
                _cancellation = new CancellationTokenSource();
                // Binding to IPAddress.Loopback accepts only connections from this machine. A port
                // already in use makes Start throw, and the catch below records the message.
                _listener = new TcpListener(
                    IPAddress.Loopback, AppSettings.Current.LocalApiPort);
                _listener.Start();
                IsRunning = true;
                LastError = null;
                // The accept loop runs on the thread pool and is not awaited, so Start returns at
                // once.
                Task.Run(() => AcceptLoopAsync(_cancellation.Token));
            }
            catch (Exception ex)
            {
                IsRunning = false;
                LastError = ex.Message;
            }
        }

        public void Stop()
        {
            // Cancel is signalled first, and stopping the listener then ends a pending accept.
            // Exceptions are swallowed so Stop can run repeatedly, including through Dispose.
            try { _cancellation?.Cancel(); _listener?.Stop(); }
            catch { }
            _listener = null;
            _cancellation = null;
            IsRunning = false;
        }

        public void Dispose() => Stop();

        /// <summary>
        /// Takes a local copy of the listener, so a later Stop that nulls the field does not change
        /// the reference this loop awaits on.
        /// </summary>
        private async Task AcceptLoopAsync(CancellationToken token)
        {
            var listener = _listener;
            if (listener is null) return;
            while (!token.IsCancellationRequested)
            {
                TcpClient client;
                // Any accept failure, including cancellation or a stopped listener, ends the loop.
                try { client = await listener.AcceptTcpClientAsync(token); }
                catch { return; }
                // Each client runs on its own task so a slow request does not hold up accepting.
                // The using closes the connection after the reply or on error. Handler exceptions
                // are swallowed so one bad request cannot end the loop.
                _ = Task.Run(async () =>
                {
                    using (client)
                    {
                        try { await HandleAsync(client); }
                        catch { }
                    }
                }, token);
            }
        }

        /// <summary>
        /// Handles exactly one request per connection; every reply carries Connection: close.
        /// </summary>
        private static async Task HandleAsync(TcpClient client)
        {
            using var stream = client.GetStream();
            // The 10-second receive timeout doubles as the overall deadline for reading the
            // request. If WaitAsync times out, the TimeoutException reaches the catch in the
            // accept loop and the connection closes without a reply.
            client.ReceiveTimeout = 10000;
            var (requestLine, headers, body) = await ReadRequestAsync(stream).WaitAsync(TimeSpan.FromMilliseconds(client.ReceiveTimeout));
            // A null request line means the peer closed before the headers were complete, or the
            // header buffer passed its size limit.
            if (requestLine is null) return;

            // Splits on single spaces: "POST /note HTTP/1.1" gives method POST and path /note. The
            // path keeps any query string, and prefix matching means "/note?x=1" or "/notes" also
            // route to /note.
            var parts = requestLine.Split(' ');
            var method = parts.Length > 0 ? parts[0].ToUpperInvariant() : "";
            var path = parts.Length > 1 ? parts[1] : "/";

            // Browser preflight requests get 204 with the CORS headers from WriteAsync, before any
            // token check.
            if (method == "OPTIONS") { await WriteAsync(stream, 204, null); return; }

            // /ping bleibt ohne Kopplung lesbar (zeigt Status fuer die Erweiterung),
            // leakt aber keine Notizen.
            if (path.StartsWith("/ping", StringComparison.OrdinalIgnoreCase))
            {
                // If the header is absent, token stays null and FindClient returns null.
                headers.TryGetValue(TokenHeader, out var token);
                var pairedClient = FindClient(token);
                // Answers for any method, paired or not. Reports only status: version, pairing
                // state, the paired client's name and the active profile name.
                await WriteJsonAsync(stream, 200, new
                {
                    app = "notizi",
                    version = BuildInfo.Version,
                    build = BuildInfo.Build,
                    paired = pairedClient is not null,
                    client = pairedClient?.Name,
                    profile = DatabaseManager.ActiveProfile.Name,
                    pairingOpen = PairingOpen
                });
                return;
            }

            // Pairing needs no token; it is gated instead by the settings flag, the time window
            // and the confirmation dialog.
            if (path.StartsWith("/pair", StringComparison.OrdinalIgnoreCase) && method == "POST")
            {
                await HandlePairingAsync(stream, body);
                return;
            }

            if (path.StartsWith("/open", StringComparison.OrdinalIgnoreCase) && method == "POST")
            {
                headers.TryGetValue(TokenHeader, out var token);
                // Unlike /screenshot and /note, this route does not update the client's
                // LastUsedUtc.
                if (FindClient(token) is null) { await WriteJsonAsync(stream, 401, new { error = "Nicht gekoppelt." }); return; }
                try
                {
                    OpenNote(body);
                    await WriteJsonAsync(stream, 200, new { ok = true });
                }
                catch (Exception ex) { await WriteJsonAsync(stream, 500, new { error = ex.Message }); }
                return;
            }

            if (path.StartsWith("/screenshot", StringComparison.OrdinalIgnoreCase) && method == "POST")
            {
                headers.TryGetValue(TokenHeader, out var token);
                var pairedClient = FindClient(token);
                if (pairedClient is null) { await WriteJsonAsync(stream, 401, new { error = "Nicht gekoppelt." }); return; }
                // Only updates the object in memory; this method does not call Save.
                pairedClient.LastUsedUtc = DateTime.UtcNow;
                try
                {
                    // Bad JSON or a missing or undecodable image turns into a 500 reply carrying
                    // the exception message.
                    OpenInEditor(body);
                    await WriteJsonAsync(stream, 200, new { ok = true });
                }
                catch (Exception ex) { await WriteJsonAsync(stream, 500, new { error = ex.Message }); }
                return;
            }

            if (path.StartsWith("/note", StringComparison.OrdinalIgnoreCase) && method == "POST")
            {
                headers.TryGetValue(TokenHeader, out var token);
                var pairedClient = FindClient(token);
                if (pairedClient is null)
                {
                    await WriteJsonAsync(stream, 401, new { error = "Nicht gekoppelt. In notizi unter Einstellungen die Kopplung freigeben." });
                    return;
                }
                pairedClient.LastUsedUtc = DateTime.UtcNow;
                try
                {
                    // The new note id is returned so the caller can later pass it to /open.
                    var id = CreateNoteFromRequest(body);
                    await WriteJsonAsync(stream, 200, new { ok = true, id, profile = DatabaseManager.ActiveProfile.Name });
                }
                catch (Exception ex) { await WriteJsonAsync(stream, 500, new { error = ex.Message }); }
                return;
            }

            // Also reached for known paths sent with the wrong method, such as GET /note.
            await WriteJsonAsync(stream, 404, new { error = "Unbekannter Pfad." });
        }

        /// <summary>
        /// Blank tokens never match. The comparison is ordinal, so tokens must match exactly,
        /// including case. The lock uses the same list object that the pairing handler locks while
        /// editing it.
        /// </summary>
        private static PairedClient? FindClient(string? token)
        {
            if (string.IsNullOrWhiteSpace(token)) return null;
            lock (AppSettings.Current.PairedClients)
                return AppSettings.Current.PairedClients.FirstOrDefault(c => string.Equals(c.Token, token, StringComparison.Ordinal));
        }

        /// <summary>
        /// Checks run in order: API enabled, window open, body parseable, user approval; only then
        /// is a token issued.
        /// </summary>
        private static async Task HandlePairingAsync(NetworkStream stream, string body)
        {
            if (!AppSettings.Current.LocalApiEnabled)
            {
                await WriteJsonAsync(stream, 403, new { error = "Die Schnittstelle ist deaktiviert." });
                return;
            }
            if (!PairingOpen)
            {
                await WriteJsonAsync(stream, 403, new { error = "Kopplung nicht freigegeben. In notizi: Einstellungen → Browser-Erweiterung → „Kopplung freigeben“, dann erneut versuchen." });
                return;
            }

            // Missing or non-string fields fall back to fixed defaults; only malformed JSON yields
            // 400.
            string name, id, code;
            try
            {
                using var doc = JsonDocument.Parse(body);
                id = Read(doc.RootElement, "id") ?? "unbekannt";
                name = Read(doc.RootElement, "name") ?? "Browser-Erweiterung";
                code = Read(doc.RootElement, "code") ?? "------";
            }
            catch { await WriteJsonAsync(stream, 400, new { error = "Ungültige Anfrage." }); return; }

            // Rueckfragefenster anzeigen – Kopplung erfordert immer eine manuelle Bestaetigung.
            var approved = Application.Current.Dispatcher.Invoke(() => Confirm(name, id, code), System.Windows.Threading.DispatcherPriority.Normal);
            // The dialog runs through Dispatcher.Invoke, so this handler waits until the user
            // decides. A refusal, or a request that arrives while another dialog is already
            // showing, returns false and gets 403.
            if (!approved)
            {
                await WriteJsonAsync(stream, 403, new { error = "Kopplung abgelehnt." });
                return;
            }

            // Two GUIDs in "N" format, 32 hex characters each, make a 64-character token.
            var token = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
            // The list is changed on the UI thread and under the same lock FindClient uses.
            // RemoveAll by id means re-pairing the same client id replaces its entry, so the old
            // token stops matching.
            Application.Current.Dispatcher.Invoke(() =>
            {
                lock (AppSettings.Current.PairedClients)
                {
                    AppSettings.Current.PairedClients.RemoveAll(c => c.Id == id);
                    AppSettings.Current.PairedClients.Add(new PairedClient
                    {
                        Id = id, Name = name, Token = token, PairedUtc = DateTime.UtcNow
                    });
                }
                AppSettings.Current.Save();
            });
            ClosePairingWindow();
            await WriteJsonAsync(stream, 200, new { paired = true, token });
        }

        /// <summary>
        /// Guards against stacked dialogs. ShowDialog runs a nested message loop, so another
        /// Dispatcher.Invoke for a second pairing can reach Confirm while the first dialog is still
        /// open.
        /// </summary>
        private static bool _dialogOpen;

        /// <summary>
        /// Returns false at once if a dialog is already showing. The finally block clears the flag
        /// even if the window throws.
        /// </summary>
        private static bool Confirm(string name, string id, string code)
        {
            if (_dialogOpen) return false;
            _dialogOpen = true;
            try
            {
                var window = new PairingConfirmWindow(name, id, code);
                window.ShowDialog();
                return window.Approved;
            }
            finally { _dialogOpen = false; }
        }

        // ------------------------------------------------------------------
        // HTTP
        // ------------------------------------------------------------------

        private static async Task<(string? RequestLine, Dictionary<string, string> Headers, string Body)> ReadRequestAsync(NetworkStream stream)
        {
            // Reads chunks until the blank line that ends the headers; the whole buffer is copied
            // and rescanned after each chunk.
            var buffer = new MemoryStream();
            var chunk = new byte[8192];
            int headerEnd = -1;
            while (headerEnd < 0)
            {
                var read = await stream.ReadAsync(chunk);
                // The peer closed before the header block was complete.
                if (read <= 0) return (null, new(), string.Empty);
                buffer.Write(chunk, 0, read);
                headerEnd = IndexOfDoubleCrLf(buffer.ToArray());
                // The size check caps the total buffer while searching for the header end; body
                // bytes that arrive in the same reads count toward it.
                if (buffer.Length > 33554432) return (null, new(), string.Empty); // 32 MB Limit (fuer Screenshots)
            }

            var all = buffer.ToArray();
            var headerText = Encoding.UTF8.GetString(all, 0, headerEnd);
            var lines = headerText.Split("\r\n");
            // Header names ignore case, a repeated header keeps its last value, and lines with no
            // colon or starting with one are skipped.
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var line in lines.Skip(1))
            {
                var idx = line.IndexOf(':');
                if (idx > 0) headers[line[..idx].Trim()] = line[(idx + 1)..].Trim();
            }

            // A missing or unparsable Content-Length counts as 0, so the body is only what arrived
            // together with the headers.
            var contentLength = headers.TryGetValue("Content-Length", out var cl) && int.TryParse(cl, out var len) ? len : 0;
            // Adding 4 skips the CR LF CR LF; for example, headerEnd 100 puts the body start at
            // byte 104.
            var bodyStart = headerEnd + 4;
            var bodyBytes = new MemoryStream();
            bodyBytes.Write(all, bodyStart, all.Length - bodyStart);
            // Reads until at least Content-Length bytes are buffered. If the peer closes early,
            // the body stays partial.
            while (bodyBytes.Length < contentLength)
            {
                var read = await stream.ReadAsync(chunk);
                if (read <= 0) break;
                bodyBytes.Write(chunk, 0, read);
            }
            // The first header line is the request line; the body is decoded as UTF-8.
            return (lines.FirstOrDefault(), headers, Encoding.UTF8.GetString(bodyBytes.ToArray()));
        }

        /// <summary>
        /// Returns the index of the first byte of the first CR LF CR LF sequence, or -1 if there is
        /// none.
        /// </summary>
        private static int IndexOfDoubleCrLf(byte[] data)
        {
            for (int i = 0; i + 3 < data.Length; i++)
                if (data[i] == 13 && data[i + 1] == 10 && data[i + 2] == 13 && data[i + 3] == 10)
                    return i;
            return -1;
        }

        /// <summary>
        /// System.Text.Json keeps the anonymous-type property names as written, so clients see keys
        /// like ok, error and token.
        /// </summary>
        private static Task WriteJsonAsync(NetworkStream stream, int status, object payload)
            => WriteAsync(stream, status, JsonSerializer.Serialize(payload));

        private static async Task WriteAsync(NetworkStream stream, int status, string? json)
        {
            // Content-Length is the UTF-8 byte count, so non-ASCII error texts are measured
            // correctly. A null payload, as with 204, sends an empty body.
            var body = Encoding.UTF8.GetBytes(json ?? string.Empty);
            var header = new StringBuilder();
            header.Append("HTTP/1.1 ").Append(status).Append(' ').Append(StatusText(status)).Append("\r\n");
            header.Append("Content-Type: application/json; charset=utf-8\r\n");
            header.Append("Content-Length: ").Append(body.Length).Append("\r\n");
            // Lets pages from any origin read the replies. The protected routes still require the
            // token header.
            header.Append("Access-Control-Allow-Origin: *\r\n");
            header.Append("Access-Control-Allow-Methods: GET, POST, OPTIONS\r\n");
            header.Append("Access-Control-Allow-Headers: Content-Type, ").Append(TokenHeader).Append("\r\n");
            header.Append("Connection: close\r\n\r\n");
            var headerBytes = Encoding.UTF8.GetBytes(header.ToString());
            await stream.WriteAsync(headerBytes);
            if (body.Length > 0) await stream.WriteAsync(body);
            await stream.FlushAsync();
        }

        /// <summary>
        /// Any status not listed, including the 500 used by the handlers, maps to "Internal Server
        /// Error".
        /// </summary>
        private static string StatusText(int status) => status switch { 200 => "OK", 204 => "No Content", 400 => "Bad Request", 401 => "Unauthorized", 403 => "Forbidden", 404 => "Not Found", _ => "Internal Server Error" };

        // ------------------------------------------------------------------
        // Notiz-Anlage
        // ------------------------------------------------------------------

        private static long CreateNoteFromRequest(string body)
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            var title = Read(root, "title");
            var text = Read(root, "text");
            var url = Read(root, "url");
            var image = Read(root, "image");
            var color = Read(root, "color");
            // Blocks are used only when they form an array. Clone gives an element that does not
            // depend on the document disposed at the end of this method.
            JsonElement? blocks = root.TryGetProperty("blocks", out var b) && b.ValueKind == JsonValueKind.Array ? b.Clone() : null;

            // BuildNote creates WPF content objects and notifies note windows, so it runs on the
            // UI thread; Invoke waits and passes back the new id.
            return Application.Current.Dispatcher.Invoke(() => BuildNote(title, text, url, image, color, blocks));
        }

        /// <summary>Oeffnet einen Browser-Screenshot im Bild-Editor.</summary>
        private static void OpenInEditor(string body)
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            var image = DecodeImage(Read(root, "image")) ?? throw new InvalidOperationException("Kein gültiges Bild übermittelt.");
            var title = Read(root, "title");
            var url = Read(root, "url");
            _ = Application.Current.Dispatcher.BeginInvoke(new Action(() => ScreenshotService.EditExternalImage(image, title, url)), System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Accepts the id as a JSON number or a digit string. Any other kind throws, and GetInt64
        /// also throws for numbers like 1.5; each case ends in a 500 reply.
        /// </summary>
        private static void OpenNote(string body)
        {
            using var doc = JsonDocument.Parse(body);
            if (!doc.RootElement.TryGetProperty("id", out var idElement))
                throw new InvalidOperationException("Keine Notiz-Kennung übermittelt.");

            var id = idElement.ValueKind switch
            {
                JsonValueKind.String when long.TryParse(idElement.GetString(), out var parsed) => parsed,
                JsonValueKind.Number => idElement.GetInt64(),
                _ => throw new InvalidOperationException("Ungültige Notiz-Kennung.")
            };

            Application.Current.Dispatcher.Invoke(() =>
            {
                NoteWindowManager.ShowById(id);
                // If no window with that note id is open after ShowById, nothing more happens.
                var window = NoteWindowManager.OpenWindows.FirstOrDefault(w => w.NoteId == id);
                if (window is null) return;
                // Topmost is turned on briefly so Activate brings the window in front of other
                // applications, then restored to its earlier value.
                var previousTopmost = window.Topmost;
                window.Topmost = true;
                window.Activate();
                window.Topmost = previousTopmost;
            });
        }

        /// <summary>
        /// Values that are not JSON strings, such as numbers or null, count as absent.
        /// </summary>
        private static string? Read(JsonElement root, string name)
            => root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

        /// <summary>
        /// Builds the content in this order: bold title, optional image, then structured blocks or
        /// plain text lines. It then stores the result as a new note and returns its id.
        /// </summary>
        private static long BuildNote(string? title, string? text, string? url, string? image, string? color, JsonElement? blocks = null)
        {
            var document = new FlowDocument
            {
                FontFamily = new MediaFontFamily(AppSettings.Current.EditorFontFamily),
                FontSize = AppSettings.Current.EditorFontSize,
                PagePadding = new Thickness(0),
            };

            if (!string.IsNullOrWhiteSpace(title))
            {
                // The title paragraph is 2 points larger than the editor's base font size.
                document.Blocks.Add(new Paragraph(new Run(title.Trim()))
                {
                    FontWeight = FontWeights.Bold,
                    FontSize = AppSettings.Current.EditorFontSize + 2,
                    Margin = new Thickness(0, 0, 0, 6)
                });
            }

            var decoded = DecodeImage(image);
            if (decoded is not null)
            {
                // Width is capped at 520 and height scaled to keep the aspect ratio; a 1040×600
                // image becomes 520×300. Math.Max avoids dividing by zero.
                double width = Math.Min(decoded.PixelWidth, 520);
                var picture = new Image
                {
                    Source = decoded,
                    Width = width,
                    Height = width * decoded.PixelHeight / Math.Max(1, decoded.PixelWidth),
                    Stretch = MediaStretch.Uniform
                };
                document.Blocks.Add(new Paragraph(new InlineUIContainer(picture))
                {
                    Margin = new Thickness(0, 0, 0, 6)
                });
            }

            // When blocks are present, text is ignored, even if the block array is empty.
            if (blocks is { } structuredBlocks)
            {
                AppendBlocks(document, structuredBlocks);
            }
            else if (!string.IsNullOrWhiteSpace(text))
            {
                // CRLF is normalised to LF first; each line, including empty ones, becomes its own
                // paragraph.
                foreach (var line in text.Replace("\r\n", "\n").Split('\n'))
                    document.Blocks.Add(new Paragraph(new Run(line)) { Margin = new Thickness(0, 0, 0, 3) });
            }

            // Guarantees at least one block so the range below is never empty.
            if (document.Blocks.Count == 0)
                document.Blocks.Add(new Paragraph());

            var range = new TextRange(document.ContentStart, document.ContentEnd);
            string rtf;
            using (var ms = new MemoryStream())
            {
                // The same range yields both the stored RTF and the plain text.
                range.Save(ms, DataFormats.Rtf);
                rtf = Encoding.UTF8.GetString(ms.ToArray());
            }
            var plain = range.Text ?? string.Empty;

            // With no title given, the first non-blank line of the plain text is used, then the
            // fixed fallback text.
            var displayTitle = string.IsNullOrWhiteSpace(title)
                ? (plain.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0) ?? "Aus dem Browser")
                : title.Trim();

            // Titles longer than 60 characters are cut to 60 plus an ellipsis, so a 75-character
            // title is stored as 61 characters. A missing color falls back to a fixed hex value.
            var note = new Note
            {
                Title = displayTitle.Length > 60 ? displayTitle[..60] + "…" : displayTitle,
                CustomTitle = displayTitle.Length > 60 ? displayTitle[..60] + "…" : displayTitle,
                Rtf = rtf,
                Plain = plain,
                Color = string.IsNullOrWhiteSpace(color) ? "#4DA3FF" : color,
                IsOpen = false,
                Width = 480,
                Height = 420,
                PosX = double.NaN,
                PosY = double.NaN
            };

            // note.Id is read after CreateNote both to link the source and as the return value.
            DatabaseManager.Current.CreateNote(note);

            // A source entry is added only when a url was sent; the title passed with it may be
            // null.
            if (!string.IsNullOrWhiteSpace(url))
                DatabaseManager.Current.AddSource(note.Id, url, title, "Browser");

            NoteWindowManager.NotifyNoteChanged(note.Id);
            return note.Id;
        }

        /// <summary>übersetzt die strukturierten Block-Elemente der Browser-Erweiterung in den Editor-Flow-Document.</summary>
        private static void AppendBlocks(FlowDocument document, JsonElement blocks)
        {
            // The base size is read once and used for every relative font size below.
            var baseFontSize = AppSettings.Current.EditorFontSize;

            foreach (var block in blocks.EnumerateArray())
            {
                // A missing type counts as a paragraph, and unknown types also fall through to the
                // default branch.
                var type = Read(block, "type") ?? "paragraph";
                var text = Read(block, "text") ?? string.Empty;

                switch (type)
                {
                    case "heading":
                        // Level defaults to 2 and is clamped to 1–6. Font size is base + max(0, 6
                        // − 1.1 × level): level 1 adds 4.9, level 2 adds 3.8, level 6 adds 0
                        // because the result is negative.
                        var level = block.TryGetProperty("level", out var lv) && lv.ValueKind == JsonValueKind.Number ? lv.GetInt32() : 2;
                        level = Math.Clamp(level, 1, 6);
                        document.Blocks.Add(new Paragraph(new Run(text))
                        {
                            FontWeight = FontWeights.Bold,
                            FontSize = baseFontSize + Math.Max(0, 6 - level * 1.1),
                            Margin = new Thickness(0, level <= 2 ? 12 : 9, 0, 4)
                        });
                        break;

                    case "quote":
                        document.Blocks.Add(new Paragraph(new Run(text))
                        {
                            FontStyle = FontStyles.Italic,
                            BorderBrush = new MediaSolidColorBrush(MediaColor.FromArgb(0x88, 0x80, 0x80, 0x80)),
                            BorderThickness = new Thickness(3, 0, 0, 0),
                            Padding = new Thickness(10, 2, 0, 2),
                            Margin = new Thickness(0, 4, 0, 8)
                        });
                        break;

                    case "code":
                        document.Blocks.Add(new Paragraph(new Run(text))
                        {
                            FontFamily = new MediaFontFamily("Consolas, Courier New"),
                            FontSize = baseFontSize - 1.5,
                            Background = new MediaSolidColorBrush(MediaColor.FromArgb(0x22, 0x80, 0x80, 0x80)),
                            Padding = new Thickness(8, 6, 8, 6),
                            Margin = new Thickness(0, 4, 0, 8)
                        });
                        break;

                    case "caption":
                        document.Blocks.Add(new Paragraph(new Run(text))
                        {
                            FontSize = baseFontSize - 2,
                            FontStyle = FontStyles.Italic,
                            Foreground = Brushes.Gray,
                            Margin = new Thickness(0, 0, 0, 8)
                        });
                        break;

                    case "rule":
                        document.Blocks.Add(new Paragraph
                        {
                            BorderBrush = new MediaSolidColorBrush(MediaColor.FromArgb(0x66, 0x80, 0x80, 0x80)),
                            BorderThickness = new Thickness(0, 0, 0, 1),
                            Margin = new Thickness(0, 6, 0, 10)
                        });
                        break;

                    case "list":
                        // Only a literal JSON true makes the list numbered; anything else gives
                        // bullets.
                        var ordered = block.TryGetProperty("ordered", out var o) && o.ValueKind == JsonValueKind.True;
                        var list = new List
                        {
                            MarkerStyle = ordered ? TextMarkerStyle.Decimal : TextMarkerStyle.Disc,
                            Margin = new Thickness(0, 2, 0, 8),
                            Padding = new Thickness(20, 0, 0, 0)
                        };
                        if (block.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Array)
                        {
                            foreach (var item in items.EnumerateArray())
                            {
                                // Items must be strings or null, and blank ones are skipped. A
                                // number or object here makes GetString throw, which fails the
                                // whole request with 500.
                                var itemText = item.GetString();
                                if (string.IsNullOrWhiteSpace(itemText)) continue;
                                list.ListItems.Add(new ListItem(new Paragraph(new Run(itemText)) { Margin = new Thickness(0, 0, 0, 2) }));
                            }
                        }
                        // A list with no usable items is left out entirely.
                        if (list.ListItems.Count > 0)
                            document.Blocks.Add(list);
                        break;

                    case "image":
                        // An image that is missing or fails to decode is skipped silently; the alt
                        // text becomes the tooltip.
                        var decoded = DecodeImage(Read(block, "data"));
                        if (decoded is null) break;
                        // Same 520-pixel cap and aspect-ratio scaling as the image in BuildNote.
                        var width = Math.Min(decoded.PixelWidth, 520);
                        var picture = new Image
                        {
                            Source = decoded,
                            Width = width,
                            Height = width * decoded.PixelHeight / Math.Max(1, decoded.PixelWidth),
                            Stretch = MediaStretch.Uniform,
                            ToolTip = Read(block, "alt")
                        };
                        document.Blocks.Add(new Paragraph(new InlineUIContainer(picture)) { Margin = new Thickness(0, 4, 0, 4) });
                        break;

                    default: // paragraph
                        // Blank paragraphs are dropped here, unlike the plain-text path, which
                        // keeps empty lines.
                        if (!string.IsNullOrWhiteSpace(text))
                            document.Blocks.Add(new Paragraph(new Run(text)) { Margin = new Thickness(0, 0, 0, 6) });
                        break;
                }
            }
        }

        /// <summary>
        /// Accepts either a data URL or bare base64 and returns null on any failure, so callers
        /// decide whether a missing image is an error.
        /// </summary>
        private static BitmapSource? DecodeImage(string? dataUrl)
        {
            if (string.IsNullOrWhiteSpace(dataUrl)) return null;
            try
            {
                var base64 = dataUrl;
                // Cuts at the first comma only when the data: prefix is present:
                // "data:image/png;base64,AAAA" becomes "AAAA".
                var comma = base64.IndexOf(',');
                if (base64.StartsWith("data:", StringComparison.OrdinalIgnoreCase) && comma > 0)
                    base64 = base64[(comma + 1)..];

                var bytes = Convert.FromBase64String(base64);
                using var ms = new MemoryStream(bytes);
                var image = new BitmapImage();
                image.BeginInit();
                // OnLoad reads all bytes during EndInit so the stream can be disposed afterwards.
                // Freeze lets the bitmap decoded on the handler thread be used on the UI thread.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = ms;
                image.EndInit();
                image.Freeze();
                return image;
            }
            catch { return null; }
        }
    }
}
