/*
 * Chooses which host serves each launcher request and fetches from those hosts with fallback.
 * Candidates turns a URL into an ordered list of hosts, using shared preference state that Failed
 * and Succeeded update after attempts, so later calls start with the host that last worked. Read
 * races small metadata fetches: the first host gets 2.5 seconds alone, then the rest join and the
 * first valid answer within 12 seconds wins. Download tries hosts one after another through a
 * caller-supplied routine. Requests are built by CreateRequest and sent through the replaceable
 * SendRequest delegate, which yields a LauncherResponse.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace VeldeRo.Launcher {
    internal static class LauncherNetwork {
        private const string PrimaryHost = "veldero.ru", MirrorHost = "mirror.veldero.ru", CdnHost = "cdn.veldero.ru", Cdn2Host = "cdn2.veldero.ru";
        /// <summary>
        /// _preferMirror is 1 when site requests should start at MirrorHost; _preferredContent
        /// selects one of three CDN orderings in Candidates (0, 1 or 2). Both are read with
        /// CompareExchange(ref x, 0, 0), an atomic read that never changes the value.
        /// </summary>
        private static int _preferMirror, _preferredContent;
        /// <summary>
        /// UTC ticks until which a success on a non-mirror host will not clear _preferMirror; zero
        /// means no such window.
        /// </summary>
        private static long _primaryFailedUntil;

        /// <summary>
        /// Only HTTPS on the default port with no user info, on the primary or mirror host, counts;
        /// these are the URLs the class may move between those two hosts.
        /// </summary>
        internal static bool IsSiteUri(Uri uri) {
            return uri != null && uri.Scheme == Uri.UriSchemeHttps && uri.IsDefaultPort && uri.UserInfo.Length == 0 &&
                (uri.Host.Equals(PrimaryHost, StringComparison.OrdinalIgnoreCase) || uri.Host.Equals(MirrorHost, StringComparison.OrdinalIgnoreCase));
        }

        internal static string SiteUrl(string value) {
            Uri uri;
            // Unparsable URLs and URLs that are not site URLs come back unchanged.
            if (!Uri.TryCreate(value, UriKind.Absolute, out uri) || !IsSiteUri(uri)) return value;
            return WithHost(uri, Interlocked.CompareExchange(ref _preferMirror, 0, 0) == 1 ? MirrorHost : PrimaryHost).AbsoluteUri;
        }

        private static Uri WithHost(Uri uri, string host) {
            // Port -1 drops any explicit port, so the result uses the scheme default.
            return new UriBuilder(uri) { Host = host, Port = -1 }.Uri;
        }

        private static bool IsContentUrl(string value) {
            Uri uri;
            return Uri.TryCreate(value, UriKind.Absolute, out uri) &&
                (uri.Host.Equals(CdnHost, StringComparison.OrdinalIgnoreCase) || uri.Host.Equals(Cdn2Host, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Gives the CDN host the URI points at, or an empty string for null or any other host, the
        /// mirror included.
        /// </summary>
        internal static string DownloadSourceHost(Uri uri) {
            if (uri == null) return String.Empty;
            if (uri.Host.Equals(CdnHost, StringComparison.OrdinalIgnoreCase)) return CdnHost;
            if (uri.Host.Equals(Cdn2Host, StringComparison.OrdinalIgnoreCase)) return Cdn2Host;
            return String.Empty;
        }

        /// <summary>
        /// Throws before any request is made if the URL is not absolute HTTPS or carries user info;
        /// the path and query are kept for every host.
        /// </summary>
        private static Uri[] Candidates(string value) {
            Uri uri;
            if (!Uri.TryCreate(value, UriKind.Absolute, out uri) || uri.Scheme != Uri.UriSchemeHttps || uri.UserInfo.Length != 0)
                throw new InvalidOperationException("Адрес загрузки должен использовать HTTPS.");
            if (uri.Host.Equals(CdnHost, StringComparison.OrdinalIgnoreCase) || uri.Host.Equals(Cdn2Host, StringComparison.OrdinalIgnoreCase)) {
                // 0 keeps CdnHost, Cdn2Host, MirrorHost; 1, set after CdnHost fails or Cdn2Host
                // succeeds, leads with Cdn2Host and moves CdnHost last; 2, set after Cdn2Host
                // fails or the mirror serves content, leads with the mirror.
                int preferred = Interlocked.CompareExchange(ref _preferredContent, 0, 0);
                if (preferred == 1) return new Uri[] { WithHost(uri, Cdn2Host), WithHost(uri, MirrorHost), WithHost(uri, CdnHost) };
                if (preferred == 2) return new Uri[] { WithHost(uri, MirrorHost), WithHost(uri, Cdn2Host), WithHost(uri, CdnHost) };
                return new Uri[] { WithHost(uri, CdnHost), WithHost(uri, Cdn2Host), WithHost(uri, MirrorHost) };
            }
            // Other HTTPS hosts, and site hosts on a non-default port, get a single candidate with
            // no fallback.
            if (!IsSiteUri(uri)) return new Uri[] { uri };
            // A URL already on the mirror keeps it first even when the primary is preferred, but
            // the primary is still tried second.
            bool mirror = Interlocked.CompareExchange(ref _preferMirror, 0, 0) == 1 || uri.Host == MirrorHost;
            return new Uri[] { WithHost(uri, mirror ? MirrorHost : PrimaryHost), WithHost(uri, mirror ? PrimaryHost : MirrorHost) };
        }

        /// <summary>
        /// A failure of the primary or first CDN host moves site traffic to the mirror and opens a
        /// two-minute window during which successes elsewhere won't move it back. A mirror failure
        /// closes that window at once, so the next primary success restores the primary.
        /// </summary>
        private static void Failed(Uri uri, bool content) {
            if (uri.Host == PrimaryHost || uri.Host == CdnHost) {
                Interlocked.Exchange(ref _primaryFailedUntil, DateTime.UtcNow.AddMinutes(2).Ticks);
                Interlocked.Exchange(ref _preferMirror, 1);
                if (uri.Host == CdnHost) Interlocked.Exchange(ref _preferredContent, 1);
            } else if (uri.Host == Cdn2Host) {
                Interlocked.Exchange(ref _preferredContent, 2);
            } else if (uri.Host == MirrorHost) {
                Interlocked.Exchange(ref _primaryFailedUntil, 0);
                if (content) Interlocked.Exchange(ref _preferredContent, 0);
            }
        }

        private static void Succeeded(Uri uri, bool content) {
            // Hosts other than the four known ones leave the shared state alone.
            if (!IsSiteUri(uri) && uri.Host != CdnHost && uri.Host != Cdn2Host) return;
            if (content) {
                if (uri.Host == CdnHost) Interlocked.Exchange(ref _preferredContent, 0);
                if (uri.Host == Cdn2Host) Interlocked.Exchange(ref _preferredContent, 1);
                if (uri.Host == MirrorHost) Interlocked.Exchange(ref _preferredContent, 2);
            }
            // Outside the failure window any success sets _preferMirror to match: 1 for the
            // mirror, 0 otherwise. Example: the primary fails at minute 0; a CDN success at minute
            // 1 leaves the mirror preferred, one at minute 3 clears it.
            if (uri.Host == MirrorHost || DateTime.UtcNow.Ticks >= Interlocked.Read(ref _primaryFailedUntil))
                Interlocked.Exchange(ref _preferMirror, uri.Host == MirrorHost ? 1 : 0);
        }

        internal static HttpWebRequest CreateRequest(Uri uri, int readTimeoutMs) {
            if (uri.Scheme != Uri.UriSchemeHttps) throw new InvalidOperationException("Требуется HTTPS.");
            // This is a process-wide setting, so it limits every later ServicePointManager
            // connection to TLS 1.2.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
            request.Method = "GET";
            // Timeout bounds getting the response; readTimeoutMs bounds each read or write on the
            // stream.
            request.Timeout = 6000; request.ReadWriteTimeout = readTimeoutMs;
            // Redirects are not followed, so a request cannot leave the host Candidates picked.
            request.AllowAutoRedirect = false;
            request.UserAgent = "VeldeRo-Launcher/1.1.10";
            return request;
        }

        private static LauncherResponse SendActualRequest(HttpWebRequest request) {
            return new LauncherResponse((HttpWebResponse)request.GetResponse());
        }

        /// <summary>
        /// Every metadata attempt goes through this field, so assigning another function changes
        /// how all of them get a response.
        /// </summary>
        internal static Func<HttpWebRequest, LauncherResponse> SendRequest = SendActualRequest;

        /// <summary>
        /// One fetch of one candidate on a thread-pool task, cancellable from another thread. _gate
        /// orders Cancel against request registration: a cancel before the request is stored makes
        /// the task throw before sending, a later one aborts the stored request.
        /// </summary>
        private sealed class MetadataAttempt<T> {
            private readonly object _gate = new object();
            private HttpWebRequest _request;
            private bool _cancelled;
            internal readonly Uri Uri;
            internal readonly Task<T> Task;

            internal MetadataAttempt(Uri uri, int maximumBytes, Func<byte[], T> validate) {
                Uri = uri;
                Task = System.Threading.Tasks.Task.Factory.StartNew(delegate {
                    HttpWebRequest request = LauncherNetwork.CreateRequest(uri, 6000);
                    request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                    lock (_gate) {
                        if (_cancelled) throw new WebException("Запрос отменён.");
                        _request = request;
                    }
                    using (LauncherResponse response = LauncherNetwork.SendRequest(request))
                    using (MemoryStream bytes = new MemoryStream()) {
                        // ContentLength is -1 when no length is sent, which passes here; the
                        // running count below still enforces the limit.
                        if (response.StatusCode != HttpStatusCode.OK || response.ContentLength > maximumBytes)
                            throw new InvalidDataException("Сервер вернул некорректный ответ.");
                        byte[] buffer = new byte[16384];
                        int read;
                        while ((read = response.Stream.Read(buffer, 0, buffer.Length)) > 0) {
                            // Checking per chunk lets a cancelled attempt stop reading without
                            // waiting for the stream to end.
                            lock (_gate) {
                                if (_cancelled) throw new WebException("Запрос отменён.");
                            }
                            // Example: with maximumBytes 65536, a 65537-byte body fails here even
                            // without a length header.
                            if (bytes.Length + read > maximumBytes) throw new InvalidDataException("Ответ сервера слишком большой.");
                            bytes.Write(buffer, 0, read);
                        }
                        // validate runs on this task, so an exception it throws faults the
                        // attempt, and Read treats it as important.
                        return validate(bytes.ToArray());
                    }
                }, CancellationToken.None, TaskCreationOptions.None, TaskScheduler.Default);
                // Reading Exception marks a faulted task's error as observed, so attempts Read
                // abandons do not raise unobserved-task exceptions later.
                Task.ContinueWith(delegate(Task<T> task) { GC.KeepAlive(task.Exception); }, TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously);
            }

            internal void Cancel() {
                lock (_gate) {
                    _cancelled = true;
                    if (_request != null) _request.Abort();
                }
            }
        }

        internal static T ReadText<T>(string url, int maximumBytes, Func<string, T> validate) {
            return Read(url, maximumBytes, delegate(byte[] bytes) {
                // TrimStart removes every leading U+FEFF character left after UTF-8 decoding.
                return validate(Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF'));
            });
        }

        internal static T Read<T>(string url, int maximumBytes, Func<byte[], T> validate) {
            bool content = IsContentUrl(url);
            Uri[] candidates = Candidates(url);
            List<MetadataAttempt<T>> attempts = new List<MetadataAttempt<T>>();
            List<Task<T>> tasks = new List<Task<T>>();
            Stopwatch overallTimer = Stopwatch.StartNew();
            Exception lastError = null, importantError = null;
            try {
                MetadataAttempt<T> primary = new MetadataAttempt<T>(candidates[0], maximumBytes, validate);
                attempts.Add(primary); tasks.Add(primary.Task);
                // If the first attempt faulted within the 2500 ms, it stays in tasks and is
                // recorded as a failure on the loop's first pass.
                int first = Task.WaitAny(tasks.ToArray(), 2500);
                if (first == 0 && primary.Task.Status == TaskStatus.RanToCompletion) {
                    Succeeded(primary.Uri, content);
                    return primary.Task.Result;
                }
                for (int index = 1; index < candidates.Length; index++) {
                    MetadataAttempt<T> fallback = new MetadataAttempt<T>(candidates[index], maximumBytes, validate);
                    attempts.Add(fallback); tasks.Add(fallback.Task);
                }
                while (tasks.Count > 0) {
                    // The 12-second budget counts from the start of Read, so it includes the head
                    // start.
                    int remaining = 12000 - (int)overallTimer.ElapsedMilliseconds;
                    if (remaining <= 0) break;
                    int completedIndex = Task.WaitAny(tasks.ToArray(), remaining);
                    // On timeout, unfinished hosts get neither Failed nor Succeeded.
                    if (completedIndex < 0) break;
                    Task<T> completed = tasks[completedIndex];
                    tasks.RemoveAt(completedIndex);
                    // Removing from tasks shifts indexes, so the attempt is found by its task
                    // rather than by position.
                    var attempt = attempts.Find(delegate(MetadataAttempt<T> item) { return ReferenceEquals(item.Task, completed); });
                    if (completed.Status == TaskStatus.RanToCompletion) {
                        // If the mirror wins while a primary-host attempt is still running, that
                        // primary counts as failed so later site calls start at the mirror.
                        if (attempt.Uri.Host == MirrorHost) {
                            foreach (var later in attempts)
                                if (later.Uri.Host == PrimaryHost && !later.Task.IsCompleted)
                                    Failed(later.Uri, content);
                        }
                        Succeeded(attempt.Uri, content);
                        return completed.Result;
                    }
                    lastError = completed.Exception.InnerException;
                    // Network and stream errors only move on to other hosts; anything else, such
                    // as validation or the status and size checks, is kept and reported instead.
                    if (!(lastError is WebException || lastError is IOException)) importantError = lastError;
                    Failed(attempt.Uri, content);
                }
                if (importantError != null)
                    throw new InvalidDataException("Не удалось проверить данные обновления: " + importantError.Message, importantError);
                throw new WebException("Серверы обновлений недоступны. Повторите попытку.", lastError, WebExceptionStatus.ConnectFailure, null);
            } finally {
                // Cancelling every attempt, finished ones included, stops the losers from reading
                // on after Read returns or throws.
                foreach (var item in attempts) item.Cancel();
            }
        }

        /// <summary>
        /// No overlap and no time budget: each candidate gets a full call of downloadAndVerify,
        /// which must throw to reject a host.
        /// </summary>
        internal static void Download(string url, Action<Uri> downloadAndVerify) {
            bool content = IsContentUrl(url);
            Exception last = null;
            foreach (Uri candidate in Candidates(url)) {
                try { downloadAndVerify(candidate); Succeeded(candidate, content); return; }
                catch (Exception error) {
                    // Any other exception propagates at once, skipping remaining hosts and
                    // recording no failure.
                    if (!(error is WebException || error is IOException || error is InvalidDataException)) throw;
                    last = error;
                    Failed(candidate, content);
                }
            }
            // Reached only when every candidate failed; the last error becomes the inner
            // exception.
            throw new IOException("Не удалось скачать файл с доступных серверов.", last);
        }
    }

    /// <summary>
    /// The second constructor builds a response from any stream and owner instead of an
    /// HttpWebResponse.
    /// </summary>
    internal sealed class LauncherResponse : IDisposable {
        private readonly IDisposable _owner;
        internal readonly HttpStatusCode StatusCode;
        internal readonly long ContentLength;
        internal readonly WebHeaderCollection Headers;
        internal readonly Stream Stream;
        internal LauncherResponse(HttpWebResponse response) : this(response.StatusCode, response.ContentLength, response.Headers, response.GetResponseStream(), response) {}
        internal LauncherResponse(HttpStatusCode status, long length, WebHeaderCollection headers, Stream stream, IDisposable owner) {
            StatusCode = status; ContentLength = length; Headers = headers; Stream = stream; _owner = owner;
        }
        /// <summary>
        /// The stream is disposed before its owner; either may be null.
        /// </summary>
        public void Dispose() { if (Stream != null) Stream.Dispose(); if (_owner != null) _owner.Dispose(); }
    }
}
