/*
 * Checks the launcher's host fallback, its preference memory and its error kinds without real
 * network access. The constructor zeroes LauncherNetwork's private static state and replaces its
 * send delegate with one that answers per host from _answers, records every requested host and
 * throws WebException for hosts with no answer. Because that state is static, all these tests live
 * in one class, so they never run in parallel, and Dispose puts the real send delegate back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using Xunit;

namespace VeldeRo.Launcher.Tests
{
    /// <summary>
    /// The update servers can't be reached from here, so only the replaceable send step answers,
    /// per host. The helper's state is static: each test starts from the defaults, and the tests
    /// share one class so that they never run in parallel.
    /// </summary>
    public sealed class LauncherNetworkTests : IDisposable
    {
        /// <summary>
        /// Captured when the test instance is created, before the constructor body swaps in the
        /// fake, so that Dispose can restore it.
        /// </summary>
        private readonly Func<HttpWebRequest, LauncherResponse> _originalSend = LauncherNetwork.SendRequest;
        private readonly Dictionary<string, Func<LauncherResponse>> _answers = new Dictionary<string, Func<LauncherResponse>>();
        private readonly List<string> _requested = new List<string>();
        /// <summary>
        /// Started when the test object is created, so _mirrorRequestedAt is measured from the
        /// start of each test.
        /// </summary>
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        /// <summary>
        /// Stays -1 until the first request to the mirror host, which lets the head-start test tell
        /// whether and when the mirror was tried.
        /// </summary>
        private long _mirrorRequestedAt = -1;

        public LauncherNetworkTests()
        {
            // Convert.ChangeType(0, type) gives the zero value of each field's own type, so every
            // test starts with no preferred host and no recorded primary failure.
            foreach (string field in new[] { "_preferMirror", "_preferredContent", "_primaryFailedUntil" })
            {
                FieldInfo info = typeof(LauncherNetwork).GetField(field, BindingFlags.NonPublic | BindingFlags.Static);
                info.SetValue(null, Convert.ChangeType(0, info.FieldType));
            }

            LauncherNetwork.SendRequest = delegate(HttpWebRequest request)
            {
                string host = request.RequestUri.Host;
                // The primary and mirror requests can overlap in time, so the list and the
                // first-request time are only updated under this lock.
                lock (_requested)
                {
                    _requested.Add(host);
                    if (host == "mirror.veldero.ru" && _mirrorRequestedAt < 0)
                    {
                        _mirrorRequestedAt = _clock.ElapsedMilliseconds;
                    }
                }

                // Any host that the test did not script behaves like a refused connection.
                if (!_answers.ContainsKey(host))
                {
                    throw new WebException("refused");
                }

                return _answers[host]();
            };
        }

        public void Dispose()
        {
            LauncherNetwork.SendRequest = _originalSend;
        }

        [Fact]
        public void SiteReadFallsBackToTheMirrorAndStripsTheByteOrderMark()
        {
            // The mirror body starts with a byte order mark, which ReadText is expected to remove.
            // The primary host has no answer here, so it fails.
            _answers["mirror.veldero.ru"] = Body("\uFEFFversion=2", 200);

            Assert.Equal("version=2", LauncherNetwork.ReadText("https://veldero.ru/launcher/version.txt", 1024, Identity));
            // After the mirror answered, SiteUrl is expected to point site links at the mirror as
            // well.
            Assert.Equal("https://mirror.veldero.ru/news", LauncherNetwork.SiteUrl("https://veldero.ru/news"));
        }

        [Fact]
        public void ContentReadFallsBackToTheSecondCdnAndStartsThereNextTime()
        {
            _answers["cdn2.veldero.ru"] = Body("manifest", 200);

            Assert.Equal("manifest", LauncherNetwork.ReadText("https://cdn.veldero.ru/manifest.json", 1024, Identity));
            // Clearing the list before the second read shows which host is asked first: the second
            // CDN alone, with no new attempt at the first.
            _requested.Clear();
            LauncherNetwork.ReadText("https://cdn.veldero.ru/manifest.json", 1024, Identity);
            Assert.Equal(new[] { "cdn2.veldero.ru" }, _requested);
        }

        [Fact]
        public void SilentPrimaryLosesToTheMirrorAfterItsHeadStartAndStaysBehindForItsWindow()
        {
            // The primary answers only after 4 s, so the mirror has to be started while the
            // primary is still pending.
            _answers["veldero.ru"] = Silent("primary");
            _answers["mirror.veldero.ru"] = Body("mirror", 200);

            Assert.Equal("mirror", LauncherNetwork.ReadText("https://veldero.ru/status", 1024, Identity));
            // The mirror must be asked only after a head start of about 2.4 s for the primary, and
            // before the primary's 4 s delay has run out.
            Assert.InRange(_mirrorRequestedAt, 2400, 4000);

            _requested.Clear();
            _answers["veldero.ru"] = Body("primary", 200);
            _answers["mirror.veldero.ru"] = Silent("mirror");
            // On the next read the mirror is asked first but is now the slow one, so the primary
            // wins, while SiteUrl still prefers the mirror.
            Assert.Equal("primary", LauncherNetwork.ReadText("https://veldero.ru/status", 1024, Identity));
            Assert.Equal("mirror.veldero.ru", _requested.First());
            Assert.Equal("https://mirror.veldero.ru/", LauncherNetwork.SiteUrl("https://veldero.ru/"));

            // A download that fails on the mirror is expected to move the preference back, so
            // afterwards SiteUrl maps mirror links to the primary.
            LauncherNetwork.Download("https://veldero.ru/launcher.exe", delegate(Uri uri)
            {
                if (uri.Host == "mirror.veldero.ru")
                {
                    throw new IOException("broken");
                }
            });
            Assert.Equal("https://veldero.ru/", LauncherNetwork.SiteUrl("https://mirror.veldero.ru/"));
        }

        [Fact]
        public void DataChecksTransportFailuresAndPlainHttpAreReportedApart()
        {
            // The primary answers 404, and the mirror answers 16 bytes when at most 10 are
            // allowed, so the failure is reported as bad data and not as a transport error.
            _answers["veldero.ru"] = Body("moved", 404);
            _answers["mirror.veldero.ru"] = Body("0123456789ABCDEF", 200);
            Assert.Throws<InvalidDataException>(delegate { LauncherNetwork.ReadText("https://veldero.ru/a", 10, Identity); });

            _answers.Clear();
            Assert.Throws<WebException>(delegate { LauncherNetwork.ReadText("https://veldero.ru/a", 10, Identity); });

            _requested.Clear();
            // A plain http address is rejected before any request is sent, which the empty request
            // list confirms.
            Assert.Throws<InvalidOperationException>(delegate { LauncherNetwork.ReadText("http://veldero.ru/a", 10, Identity); });
            Assert.Empty(_requested);
        }

        [Fact]
        public void DownloadTriesEachHostInTurnUntilOneVerifies()
        {
            List<Uri> tried = new List<Uri>();
            LauncherNetwork.Download("https://cdn.veldero.ru/game.pak", delegate(Uri uri)
            {
                tried.Add(uri);
                if (uri.Host == "cdn.veldero.ru")
                {
                    throw new WebException("refused");
                }
            });
            // A refused first CDN leads on to the second CDN, and the download stops once a host's
            // callback returns without throwing.
            Assert.Equal(new[] { "cdn.veldero.ru", "cdn2.veldero.ru" }, tried.Select(LauncherNetwork.DownloadSourceHost));

            tried.Clear();
            // A local access error does not depend on the host, so it is rethrown after the first
            // attempt without trying another.
            Assert.Throws<UnauthorizedAccessException>(delegate
            {
                LauncherNetwork.Download("https://cdn.veldero.ru/game.pak", delegate(Uri uri) { tried.Add(uri); throw new UnauthorizedAccessException(); });
            });
            Assert.Single(tried);

            tried.Clear();
            // When every host fails verification, each of three distinct hosts is tried once, and
            // the last verification error is wrapped in an IOException.
            IOException error = Assert.Throws<IOException>(delegate
            {
                LauncherNetwork.Download("https://cdn.veldero.ru/game.pak", delegate(Uri uri) { tried.Add(uri); throw new InvalidDataException("hash"); });
            });
            Assert.IsType<InvalidDataException>(error.InnerException);
            Assert.Equal(3, tried.Select(uri => uri.Host).Distinct().Count());
            Assert.Contains(string.Empty, tried.Select(LauncherNetwork.DownloadSourceHost));
        }

        private static string Identity(string text)
        {
            return text;
        }

        /// <summary>
        /// Four seconds is longer than the primary's head start, so a silent host loses the race
        /// against a prompt one.
        /// </summary>
        private static Func<LauncherResponse> Silent(string text)
        {
            return delegate
            {
                Thread.Sleep(4000);
                return Body(text, 200)();
            };
        }

        /// <summary>
        /// Each call creates a new stream, so a scripted answer can be read again on later
        /// requests.
        /// </summary>
        private static Func<LauncherResponse> Body(string text, int status)
        {
            return delegate
            {
                return new LauncherResponse((HttpStatusCode)status, -1, new WebHeaderCollection(), new MemoryStream(Encoding.UTF8.GetBytes(text)), null);
            };
        }
    }
}
