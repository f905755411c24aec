/*
 * Fetches, caches, validates and shows a daily rotation of startup product ads for each language,
 * where "en" is English and every other value is treated as "zh". A background refresh downloads a
 * JSON manifest over HTTPS and either downloads each image or reuses an earlier cached copy with
 * the same image URL. Images are stored under SHA-256 names, and the manifest is published
 * atomically, preferably beside the executable or else in a per-user folder. At display time the
 * newest readable cache wins over the bundled Ad folder, a lock file serializes displays across
 * processes, and a rotation JSON records where each language stopped so the next run continues
 * from there.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace LANVETIA.App
{
    internal static class StartupAds
    {
        /// <summary>
        /// Per-user folder for the log, rotation state, display lock and the fallback cache, used
        /// whenever the portable cache beside the executable can't be written.
        /// </summary>
        internal static readonly string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JallaRex Stacker Free", "StartupAds");
        internal static readonly string LocalCacheRoot = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Ad", "cache");
        /// <summary>
        /// Serializes log writes within the process, since refresh tasks run on pool threads while
        /// the UI also logs.
        /// </summary>
        private static readonly object logGate = new object();
        private static readonly object refreshGate = new object();
        /// <summary>
        /// At most one in-flight refresh task per language, read and replaced only while holding
        /// refreshGate.
        /// </summary>
        private static Task<bool> zhRefresh, enRefresh;

        internal static string Endpoint(string language)
        {
            return Site(language) + "/?rest_route=/jallarex/v2/startup-ads";
        }

        /// <summary>
        /// Every exception is swallowed so logging can never break a refresh or a display. Once the
        /// log exceeds 262144 bytes (256 KiB), it is copied over any previous ".old" file and then
        /// emptied, so about two generations are kept.
        /// </summary>
        internal static void Log(string message)
        {
            try
            {
                lock (logGate)
                {
                    Directory.CreateDirectory(Root);
                    string p = Path.Combine(Root, "diagnostic.log");
                    if (File.Exists(p) && new FileInfo(p).Length > 262144)
                    {
                        File.Copy(p, p + ".old", true);
                        File.WriteAllText(p, "");
                    }
                    File.AppendAllText(p, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + Environment.NewLine, Encoding.UTF8);
                }
            }
            catch { }
        }

        /// <summary>
        /// Any language other than "en" maps to the zh site; ManifestPath and LoadBundled apply the
        /// same rule.
        /// </summary>
        internal static string Site(string language)
        {
            return language == "en" ? "https://www.jallarex-en.example" : "https://www.jallarex-zh.example";
        }

        internal static string CachePath(string language)
        {
            return ManifestPath(LocalCacheRoot, language);
        }

        internal static string ManifestPath(string directory, string language)
        {
            return Path.Combine(directory, language == "en" ? "en.json" : "zh.json");
        }

        /// <summary>
        /// Probes by creating a uniquely named file with CreateNew and DeleteOnClose, so the probe
        /// removes itself when closed. Only IO and access errors yield false; other exceptions,
        /// such as an invalid path, propagate to the caller.
        /// </summary>
        internal static bool CanWrite(string directory)
        {
            string p = Path.Combine(directory, ".write-" + Guid.NewGuid().ToString("N"));
            try
            {
                Directory.CreateDirectory(directory);
                using (FileStream s = new FileStream(p, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose))
                    s.WriteByte(1);
                return true;
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }

        private static JavaScriptSerializer Serializer()
        {
            // Raises the length limit so manifests that carry inline base64 image data in an ad's
            // data field can still be read and written.
            return new JavaScriptSerializer { MaxJsonLength = 16000000 };
        }

        internal static bool SafeUrl(string value)
        {
            Uri u;
            // Accepts only absolute URIs with the https scheme and no user-info part, so a plain
            // http address or one with credentials before the host is rejected.
            return Uri.TryCreate(value, UriKind.Absolute, out u) && u.Scheme == Uri.UriSchemeHttps && string.IsNullOrEmpty(u.UserInfo);
        }

        /// <summary>
        /// A version is required even when the set is disabled. An enabled set needs 1 to 50 ads,
        /// each non-null with HTTPS image and link URLs. A disabled set may have null ads, so
        /// callers check enabled before touching ads.
        /// </summary>
        internal static StartupAdSet Parse(string json)
        {
            StartupAdSet set = Serializer().Deserialize<StartupAdSet>(json);
            if (set == null || string.IsNullOrEmpty(set.version)) throw new InvalidDataException("Missing ad version");
            if (set.enabled && (set.ads == null || set.ads.Length < 1 || set.ads.Length > 50)) throw new InvalidDataException("1-50 products required");
            if (set.enabled)
                foreach (StartupAd ad in set.ads)
                    if (ad == null || !SafeUrl(ad.image) || !SafeUrl(ad.link)) throw new InvalidDataException("HTTPS required");
            return set;
        }

        /// <summary>
        /// The id if present, otherwise the image URL; this is the key that rotation state uses to
        /// find an ad again in a later manifest.
        /// </summary>
        internal static string Identity(StartupAd ad)
        {
            return string.IsNullOrEmpty(ad.id) ? ad.image : ad.id;
        }

        /// <summary>
        /// Requires a non-empty ads array. First, if the previous display used bundled ads and this
        /// set is downloaded, it resumes after the last identity shown; for example, a last shown
        /// ad at index 3 of 5 gives 4, and at index 4 it gives 0. Next it looks up the stored next
        /// identity, which survives reordering. Finally it uses the stored index modulo the count,
        /// clamping negatives to 0; for example, an old index of 7 with 5 ads gives 2.
        /// </summary>
        internal static int StartIndex(StartupAdSet set, AdRotation state, string language)
        {
            bool lastBundled = language == "en" ? state.enBundled : state.zhBundled;
            string[] shown = language == "en" ? state.enShown : state.zhShown;
            if (lastBundled && !set.bundled && shown != null && shown.Length > 0)
            {
                int last = Array.FindIndex(set.ads, delegate(StartupAd ad) { return Identity(ad) == shown[shown.Length - 1]; });
                if (last >= 0) return (last + 1) % set.ads.Length;
            }
            string next = language == "en" ? state.enNext : state.zhNext;
            int found = Array.FindIndex(set.ads, delegate(StartupAd ad) { return Identity(ad) == next; });
            if (found >= 0) return found;
            int old = language == "en" ? state.enIndex : state.zhIndex;
            return Math.Max(0, old) % set.ads.Length;
        }

        internal static StartupAdSet SelectPair(StartupAdSet set, int index)
        {
            StartupAdSet pair = new StartupAdSet();
            pair.version = set.version;
            pair.enabled = true;
            // Wraps around, so index 4 of 5 selects ads 4 and 0; with a single ad, both entries
            // are that same ad.
            pair.ads = new[] { set.ads[index % set.ads.Length], set.ads[(index + 1) % set.ads.Length] };
            return pair;
        }

        internal static StartupAdSet TodayPair(StartupAdSet set, AdRotation state, string language, DateTime now, int start)
        {
            // The first display of a calendar day shows two products; any later display on the
            // same day shows one.
            if (Due(state.lastDate, now)) return SelectPair(set, start);
            StartupAdSet one = new StartupAdSet();
            one.enabled = true;
            one.version = set.version;
            one.ads = new[] { set.ads[start % set.ads.Length] };
            return one;
        }

        internal static int Duration(AdRotation state, DateTime now)
        {
            // Four seconds for the day's first display and two seconds otherwise; this must be
            // read before Complete overwrites lastDate.
            return Due(state.lastDate, now) ? 4 : 2;
        }

        internal static void Complete(AdRotation state, string language, StartupAdSet set, int start, DateTime now)
        {
            // The step is computed before lastDate is overwritten, so it matches what TodayPair
            // and Duration chose for this display.
            int step = Due(state.lastDate, now) ? 2 : 1;
            state.lastDate = now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            // lastDate is stored even when no set was shown (brand fallback), so that display
            // still uses up the day's two-product slot.
            if (set == null) return;
            // Example: start 3, 5 ads and a due day give step 2, shown = the identities at 3 and
            // 4, and next = 0.
            int next = (start + step) % set.ads.Length;
            string[] shown = Enumerable.Range(0, step).Select(delegate(int i) { return Identity(set.ads[(start + i) % set.ads.Length]); }).ToArray();
            if (language == "en")
            {
                state.enIndex = next;
                state.enNext = Identity(set.ads[next]);
                state.enShownDate = state.lastDate;
                state.enShown = shown;
                state.enBundled = set.bundled;
            }
            else
            {
                state.zhIndex = next;
                state.zhNext = Identity(set.ads[next]);
                state.zhShownDate = state.lastDate;
                state.zhShown = shown;
                state.zhBundled = set.bundled;
            }
        }

        private static string BlobPath(string blob, string directory = null)
        {
            // Blob names must be exactly 64 hex characters, the length of a SHA-256 hex digest, so
            // no separators or ".." can reach Path.Combine. The directory defaults to Root.
            if (blob == null || blob.Length != 64 || blob.Any(delegate(char c) { return !Uri.IsHexDigit(c); })) throw new InvalidDataException("Invalid image cache");
            return Path.Combine(directory ?? Root, "images", blob + ".img");
        }

        internal static byte[] ImageBytes(StartupAd ad)
        {
            // Precedence: the bundled file first, then the blob in the directory this ad was
            // loaded from or stored to, then inline base64 data.
            if (ad.bundledFile != null) return File.ReadAllBytes(ad.bundledFile);
            if (!string.IsNullOrEmpty(ad.blob)) return File.ReadAllBytes(BlobPath(ad.blob, ad.cacheDirectory));
            return Convert.FromBase64String(ad.data);
        }

        internal static StartupAdSet LoadBundled(string language, string adDirectory = null)
        {
            // Expects Ad/<lang>/products.json to list exactly two enabled products, with images
            // product1.jpg and product2.jpg. Each image is decoded once as a check and then
            // disposed. Any failure is logged and yields null.
            try
            {
                string folder = Path.Combine(adDirectory ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Ad"), language == "en" ? "en" : "zh");
                StartupAdSet set = Parse(File.ReadAllText(Path.Combine(folder, "products.json")));
                // Marked before validation so StartIndex and Complete can tell bundled rotation
                // state from downloaded state.
                set.bundled = true;
                if (!set.enabled || set.ads.Length != 2) throw new InvalidDataException("Two bundled products required");
                for (int i = 0; i < set.ads.Length; i++)
                {
                    set.ads[i].bundledFile = Path.Combine(folder, "product" + (i + 1) + ".jpg");
                    using (Decode(ImageBytes(set.ads[i]))) { }
                }
                return set;
            }
            catch (Exception e)
            {
                Log("Bundled ads unavailable [" + language + "]: " + e.Message);
                return null;
            }
        }

        internal static StartupAdSet Available(string language)
        {
            // A usable downloaded cache is preferred; the bundled folder is used only when neither
            // cache loads.
            return Load(language) ?? LoadBundled(language);
        }

        internal static Bitmap Decode(byte[] bytes)
        {
            // Decoding with validateImageData set checks the data up front. A copy into a new
            // Bitmap is returned so the result does not depend on the stream, which is disposed on
            // return.
            using (MemoryStream ms = new MemoryStream(bytes))
            using (Image img = Image.FromStream(ms, true, true))
            {
                // Limits are 4096 pixels per side and 12,000,000 pixels in total; a 4000×3500
                // image (14,000,000 pixels) is rejected even though each side is under 4096.
                if (img.Width > 4096 || img.Height > 4096 || (long)img.Width * img.Height > 12000000) throw new InvalidDataException("Ad image too large");
                return new Bitmap(img);
            }
        }

        private static byte[] Download(string url, int limit)
        {
            return DownloadWithRetry(
                delegate { return DownloadAttempt(url, limit); },
                delegate(int delay) { System.Threading.Thread.Sleep(delay); },
                new Uri(url).GetLeftPart(UriPartial.Path));
        }

        /// <summary>
        /// Makes up to three attempts. Only WebExceptions that Retryable accepts are retried, with
        /// pauses of 500 ms after the first attempt and 1000 ms after the second. Size and redirect
        /// errors, thrown as InvalidDataException, propagate at once. Fetch and pause are passed
        /// in, so the loop can run without a network or real sleeps.
        /// </summary>
        internal static byte[] DownloadWithRetry(Func<byte[]> fetch, Action<int> pause, string source)
        {
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    return fetch();
                }
                catch (WebException e)
                {
                    HttpWebResponse response = e.Response as HttpWebResponse;
                    int status = response == null ? 0 : (int)response.StatusCode;
                    bool retry = Retryable(e.Status, status);
                    // Any error response is disposed before the next attempt so its connection is
                    // released.
                    if (response != null) response.Dispose();
                    Log("Download attempt " + attempt + "/3 failed: " + source + " | " + e.Status + " | " + e.Message);
                    if (!retry || attempt >= 3) throw;
                    pause(attempt * 500);
                }
            }
        }

        internal static bool Retryable(WebExceptionStatus status, int httpStatus)
        {
            // Transport failures and HTTP 408, 429, 502, 503 and 504 are retried; other HTTP
            // errors, such as 404, fail at once. An httpStatus of 0 means no response arrived.
            return status == WebExceptionStatus.Timeout || status == WebExceptionStatus.ConnectFailure ||
                status == WebExceptionStatus.ConnectionClosed || status == WebExceptionStatus.ReceiveFailure ||
                status == WebExceptionStatus.SendFailure || status == WebExceptionStatus.NameResolutionFailure ||
                httpStatus == 408 || httpStatus == 429 || httpStatus == 502 || httpStatus == 503 || httpStatus == 504;
        }

        /// <summary>
        /// Redirects are followed by hand so that every hop is rechecked with SafeUrl. A relative
        /// Location is resolved against the current URL. After five requests without a final
        /// response, it throws "Too many redirects".
        /// </summary>
        private static byte[] DownloadAttempt(string url, int limit)
        {
            if (!SafeUrl(url)) throw new InvalidDataException("HTTPS required");
            // This is a process-wide setting, so every later ServicePointManager-based request in
            // the process is also limited to TLS 1.2.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            for (int depth = 0; depth < 5; depth++)
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.Timeout = 20000;
                req.ReadWriteTimeout = 15000;
                req.AllowAutoRedirect = false;
                req.UserAgent = "JallaRexStackerFree/StartupAds-1.2.2";
                using (HttpWebResponse response = (HttpWebResponse)req.GetResponse())
                {
                    int status = (int)response.StatusCode;
                    Log("HTTP " + status + " " + new Uri(url).GetLeftPart(UriPartial.Path) + " bytes=" + response.ContentLength);
                    if (status >= 300 && status < 400)
                    {
                        url = new Uri(new Uri(url), response.Headers["Location"]).AbsoluteUri;
                        if (!SafeUrl(url)) throw new InvalidDataException("Unsafe redirect");
                        continue;
                    }
                    // ContentLength is -1 when the server omits it, so this check passes and the
                    // streaming check below enforces the limit.
                    if (response.ContentLength > limit) throw new InvalidDataException("Download too large");
                    using (Stream input = response.GetResponseStream())
                    using (MemoryStream output = new MemoryStream())
                    {
                        byte[] buffer = new byte[8192];
                        int n;
                        Stopwatch timer = Stopwatch.StartNew();
                        while ((n = input.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            if (output.Length + n > limit) throw new InvalidDataException("Download too large");
                            // A 30-second budget for the whole transfer, checked after each chunk.
                            // It is thrown as a Timeout WebException so DownloadWithRetry treats
                            // it as retryable; a single stalled read is bounded by
                            // ReadWriteTimeout instead.
                            if (timer.Elapsed.TotalSeconds > 30) throw new WebException("Image transfer timed out", WebExceptionStatus.Timeout);
                            output.Write(buffer, 0, n);
                        }
                        return output.ToArray();
                    }
                }
            }
            throw new InvalidDataException("Too many redirects");
        }

        /// <summary>
        /// Writes to a unique temporary file in the same directory, then replaces or moves it into
        /// place, so readers see either the whole old file or the whole new one. The finally block
        /// removes the temporary file if the swap failed.
        /// </summary>
        internal static void AtomicWrite(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(temporary, text, Encoding.UTF8);
                if (File.Exists(path)) File.Replace(temporary, path, null);
                else File.Move(temporary, path);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }

        internal static StartupAdSet Load(string language)
        {
            string[] roots = new[] { LocalCacheRoot, Root };
            // The root whose manifest was written most recently is tried first; a missing manifest
            // reports a very early time, so it sorts last. If the first root is unusable, the
            // other is tried.
            foreach (string directory in roots.OrderByDescending(delegate(string d) { return CacheTime(d, language); }))
            {
                StartupAdSet set = LoadFrom(directory, language);
                if (set != null) return set;
            }
            return null;
        }

        private static DateTime CacheTime(string directory, string language)
        {
            try
            {
                return File.GetLastWriteTimeUtc(ManifestPath(directory, language));
            }
            catch (IOException) { return DateTime.MinValue; }
            catch (UnauthorizedAccessException) { return DateTime.MinValue; }
        }

        /// <summary>
        /// An enabled set counts only if every blob-backed ad has its file in this same directory;
        /// otherwise null lets the other root or the bundled set take over. Ads without a blob must
        /// hold decodable inline base64. Any exception is logged and yields null.
        /// </summary>
        private static StartupAdSet LoadFrom(string directory, string language)
        {
            try
            {
                StartupAdSet set = Parse(File.ReadAllText(ManifestPath(directory, language)));
                if (set.enabled)
                    foreach (StartupAd ad in set.ads)
                    {
                        // Recorded so ImageBytes and Publish read this ad's blob from the root it
                        // was loaded from.
                        ad.cacheDirectory = directory;
                        if (!string.IsNullOrEmpty(ad.blob))
                        {
                            if (File.Exists(BlobPath(ad.blob, directory))) continue;
                            return null;
                        }
                        using (Decode(Convert.FromBase64String(ad.data))) { }
                    }
                return set;
            }
            catch (Exception e)
            {
                Log("Cache unavailable [" + language + "]: " + e.Message);
                return null;
            }
        }

        private static void StoreImage(StartupAd ad, byte[] image, string directory)
        {
            string path = BlobPath(ad.blob, directory);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllBytes(temp, image);
                if (File.Exists(path)) File.Replace(temp, path, null);
                else File.Move(temp, path);
            }
            finally
            {
                if (File.Exists(temp)) File.Delete(temp);
            }
            // Recording the directory lets a later Publish to the same directory skip copying this
            // image again.
            ad.cacheDirectory = directory;
        }

        internal static void Publish(StartupAdSet set, string language, string directory)
        {
            // Blobs that live in another root are copied here before the manifest is written. A
            // failed copy throws before the manifest write, so the manifest never refers to a blob
            // missing from its directory.
            if (set.enabled)
                foreach (StartupAd ad in set.ads)
                    if (!string.IsNullOrEmpty(ad.blob) && ad.cacheDirectory != directory)
                        StoreImage(ad, ImageBytes(ad), directory);
            AtomicWrite(ManifestPath(directory, language), Serializer().Serialize(set));
        }

        internal static void PublishWithFallback(StartupAdSet set, string language, string directory)
        {
            try
            {
                Publish(set, language, directory);
            }
            catch (Exception e) when (directory != Root && (e is IOException || e is UnauthorizedAccessException))
            {
                Log("Portable cache write failed; using user directory: " + e.Message);
                Publish(set, language, Root);
            }
        }

        internal static Task<bool> Refresh(string language)
        {
            // Concurrent callers for the same language share the running task; a completed task is
            // replaced by a new one. The lock covers only this check-and-set.
            lock (refreshGate)
            {
                Task<bool> active = language == "en" ? enRefresh : zhRefresh;
                if (active != null && !active.IsCompleted) return active;
                active = Task.Run(delegate { return RefreshCore(language); });
                if (language == "en") enRefresh = active;
                else zhRefresh = active;
                return active;
            }
        }

        /// <summary>
        /// The manifest is capped at 256 KiB and each image at 5 MiB. Returns true only after the
        /// set is published. Any failure leaves the previous cache untouched, is logged, and
        /// returns false.
        /// </summary>
        private static bool RefreshCore(string language)
        {
            try
            {
                Log("Refresh [" + language + "]: " + Endpoint(language));
                byte[] manifestBytes = Download(Endpoint(language), 262144);
                StartupAdSet fresh = Parse(Encoding.UTF8.GetString(manifestBytes));
                Log("Manifest: enabled=" + fresh.enabled + ", products=" + (fresh.ads == null ? 0 : fresh.ads.Length));
                StartupAdSet old = Load(language);
                // The destination is chosen once but can switch to Root after a failed image
                // write. Later images and the manifest then go there, and Publish copies earlier
                // images from the portable cache, because their cacheDirectory differs.
                string downloadRoot = CanWrite(LocalCacheRoot) ? LocalCacheRoot : Root;
                Log("Download destination: " + downloadRoot);
                if (fresh.enabled)
                {
                    foreach (StartupAd ad in fresh.ads)
                    {
                        Log("Image: " + ad.title + " " + new Uri(ad.image).GetLeftPart(UriPartial.Path));
                        // Data and blob values from the downloaded manifest are discarded, so only
                        // images obtained or revalidated below are referenced.
                        ad.data = null;
                        ad.blob = null;
                        // Old ads are matched by image URL, not by Identity, so a changed image
                        // URL always downloads again.
                        StartupAd previous = old == null || old.ads == null ? null : old.ads.FirstOrDefault(delegate(StartupAd a) { return a.image == ad.image; });
                        if (previous != null)
                        {
                            try
                            {
                                using (Decode(ImageBytes(previous))) { }
                                ad.blob = previous.blob;
                                ad.data = previous.data;
                                ad.cacheDirectory = previous.cacheDirectory;
                                continue;
                            }
                            catch { }
                        }
                        byte[] bytes = Download(ad.image, 5242880);
                        using (Decode(bytes)) { }
                        // A lowercase hex SHA-256 of the bytes gives 64 characters, as BlobPath
                        // requires; identical images share one file.
                        using (SHA256 sha = SHA256.Create()) ad.blob = BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
                        try
                        {
                            StoreImage(ad, bytes, downloadRoot);
                        }
                        catch (Exception e) when (downloadRoot != Root && (e is IOException || e is UnauthorizedAccessException))
                        {
                            Log("Portable image write failed; using user directory: " + e.Message);
                            downloadRoot = Root;
                            StoreImage(ad, bytes, downloadRoot);
                        }
                    }
                }
                // A disabled manifest is published too, so the site can switch off displays.
                PublishWithFallback(fresh, language, downloadRoot);
                Log("Refresh OK [" + language + "]: cache saved");
                return true;
            }
            catch (Exception e)
            {
                Log("Refresh FAILED [" + language + "]: " + e.Message + " | " + e.GetBaseException().Message);
                return false;
            }
        }

        internal static bool Due(string lastDate, DateTime now)
        {
            // Compares the trimmed stored date with today's local date in invariant yyyy-MM-dd
            // form; a null or empty value is always due. Trimming tolerates a trailing newline in
            // the legacy text file.
            return (lastDate ?? "").Trim() != now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Opening display.lock with FileShare.None serializes displays across processes. Win32
        /// sharing (32) and lock (33) violations are retried every 100 ms for up to 20 seconds,
        /// then rethrown; other IO errors are rethrown at once.
        /// </summary>
        internal static void ShowDaily(string language)
        {
            Directory.CreateDirectory(Root);
            FileStream lockFile = null;
            Stopwatch waited = Stopwatch.StartNew();
            while (lockFile == null)
            {
                try
                {
                    lockFile = new FileStream(Path.Combine(Root, "display.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                }
                catch (IOException e)
                {
                    int code = e.HResult & 0xffff;
                    if ((code != 32 && code != 33) || waited.Elapsed.TotalSeconds > 20) throw;
                    System.Threading.Thread.Sleep(100);
                }
            }
            using (lockFile)
            {
                string legacy = Path.Combine(Root, "last-shown.txt");
                string rotationFile = Path.Combine(Root, "rotation.json");
                AdRotation rotation = null;
                try { rotation = Serializer().Deserialize<AdRotation>(File.ReadAllText(rotationFile)); }
                catch { }
                // When rotation.json is missing or unreadable, the legacy last-shown file seeds
                // lastDate.
                if (rotation == null) rotation = new AdRotation { lastDate = File.Exists(legacy) ? File.ReadAllText(legacy) : "" };

                // The time is captured once so that Duration, TodayPair and Complete agree, even
                // across midnight.
                DateTime now = DateTime.Now;
                int displaySeconds = Duration(rotation, now);
                StartupAdSet set = Available(language);
                // A disabled set returns without showing anything or saving rotation; a null set
                // instead shows the brand fallback window.
                if (set != null && !set.enabled)
                {
                    Log("Display disabled by site [" + language + "]");
                    return;
                }
                int start = set == null ? 0 : StartIndex(set, rotation, language);
                StartupAdSet selected = set == null ? null : TodayPair(set, rotation, language, now, start);
                // The chosen images are decoded before display. On failure the bundled set
                // replaces them and start is recomputed from the same rotation state.
                if (selected != null)
                    try
                    {
                        foreach (StartupAd ad in selected.ads)
                            using (Decode(ImageBytes(ad))) { }
                    }
                    catch (Exception e)
                    {
                        Log("Selected images invalid: " + e.Message);
                        set = LoadBundled(language);
                        start = set == null ? 0 : StartIndex(set, rotation, language);
                        selected = set == null ? null : TodayPair(set, rotation, language, now, start);
                    }
                Log("Display [" + language + "]: " + displaySeconds + "s; " + (selected == null ? "brand fallback" : string.Join(", ", selected.ads.Select(delegate(StartupAd ad) { return ad.title ?? Identity(ad); }))));
                using (StartupAdWindow ad = new StartupAdWindow(language, selected, displaySeconds))
                {
                    ad.ShowDialog();
                    // Rotation is saved only when the window reports completion; otherwise the
                    // same products come up next time.
                    if (ad.Completed)
                    {
                        Complete(rotation, language, set, start, now);
                        AtomicWrite(rotationFile, Serializer().Serialize(rotation));
                        Log("Display complete; rotation saved");
                    }
                }
            }
        }

        internal static string Report(string language)
        {
            StartupAdSet cached = Load(language);
            string source = cached != null ? "Downloaded cache / 已下载缓存" : "Bundled Ad folder / 安装包内置图片";
            // The source label is fixed before the bundled fallback, so it says "Bundled" even
            // when that fallback also fails.
            if (cached == null) cached = LoadBundled(language);
            string refreshLog = "";
            try { refreshLog = CurrentRefreshLog(File.ReadAllText(Path.Combine(Root, "diagnostic.log")), language); } catch { }
            return "Startup Ads 1.4\r\n" + Endpoint(language) +
                "\r\nSource: " + source + "\r\nPreferred cache: " + CachePath(language) + "\r\nFallback cache: " + ManifestPath(Root, language) + "\r\n" +
                (cached == null ? "No usable cache / 没有可用缓存" : "enabled=" + cached.enabled + "; products=" + (cached.ads == null ? 0 : cached.ads.Length)) +
                "\r\n\r\n" + refreshLog;
        }

        /// <summary>
        /// Returns text from the start of the line holding the last refresh entry for this language
        /// to the end of the log, cut to its final 16000 characters. Lines logged afterwards,
        /// including other languages, are included.
        /// </summary>
        internal static string CurrentRefreshLog(string log, string language)
        {
            int start = log.LastIndexOf("Refresh [" + language + "]:", StringComparison.Ordinal);
            if (start < 0) return "No refresh record for this language / 当前语言暂无刷新记录";
            int line = log.LastIndexOf('\n', start);
            log = log.Substring(line < 0 ? 0 : line + 1);
            return log.Length <= 16000 ? log : log.Substring(log.Length - 16000);
        }

        internal static void ShowDiagnostics(IWin32Window owner, string language)
        {
            using (Form dialog = CreateDiagnostics(language))
                dialog.ShowDialog(owner);
        }

        /// <summary>
        /// Returns an undisposed form; ShowDiagnostics disposes it after the modal loop ends.
        /// </summary>
        internal static Form CreateDiagnostics(string language)
        {
            bool en = language == "en";
            DpiDialog dialog = new DpiDialog();
            dialog.Text = (en ? "Startup ad diagnostics" : "启动广告诊断");
            dialog.StartPosition = FormStartPosition.CenterParent;
            dialog.ClientSize = new Size(820, 540);
            dialog.MinimizeBox = false;
            TextBox report = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Dock = DockStyle.Fill, Text = Report(language) };
            FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true };
            Button refresh = new Button { Text = en ? "Refresh / check" : "刷新并检查", AutoSize = true };
            refresh.Click += async delegate
            {
                refresh.Enabled = false;
                report.Text = en ? "Downloading…" : "正在检查接口并下载产品图片…";
                bool updated = await Refresh(language);
                // The dialog may be closed during the await, so controls are not touched after
                // disposal.
                if (dialog.IsDisposed) return;
                report.Text = (updated ? "OK / 更新成功\r\n" : "FAILED / 更新失败，请查看下方原因\r\n") + Report(language);
                refresh.Enabled = true;
            };
            buttons.Controls.Add(refresh);
            foreach (int seconds in new[] { 4, 2 })
            {
                int duration = seconds;
                Button preview = new Button { Text = (en ? "Preview " : "预览") + duration + (en ? "s" : "秒"), AutoSize = true };
                preview.Click += delegate
                {
                    try
                    {
                        StartupAdSet cached = Available(language);
                        if (cached == null || !cached.enabled)
                        {
                            MessageBox.Show(dialog, en ? "Refresh first and enable ads on the site." : "请先刷新，并确认网站后台已启用广告且设置了产品。");
                            return;
                        }
                        // The 4-second preview shows the first two products and the 2-second
                        // preview the first one, matching the two daily modes without changing
                        // rotation state.
                        StartupAdSet test = duration == 4 ? SelectPair(cached, 0) : new StartupAdSet { enabled = true, version = cached.version, ads = new[] { cached.ads[0] } };
                        using (StartupAdWindow ad = new StartupAdWindow(language, test, duration))
                            ad.ShowDialog(dialog);
                    }
                    catch (Exception e)
                    {
                        Log("Preview failed: " + e.Message);
                        report.Text = Report(language);
                    }
                };
                buttons.Controls.Add(preview);
            }
            Button open = new Button { Text = en ? "Open log folder" : "打开日志目录", AutoSize = true };
            open.Click += delegate
            {
                // Creates Root if needed so the shell always has a folder to open; errors are
                // shown in the report box.
                try { Directory.CreateDirectory(Root); Process.Start(new ProcessStartInfo(Root) { UseShellExecute = true }); }
                catch (Exception e) { report.Text = e.Message; }
            };
            buttons.Controls.Add(open);
            dialog.Controls.Add(report);
            dialog.Controls.Add(buttons);
            return dialog;
        }
    }
}
