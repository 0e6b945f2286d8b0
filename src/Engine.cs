/*
 * Downloads, verifies, unpacks and registers a per-user app install, and removes it again.
 * GetManifestAsync fetches a JSON manifest listing ordered parts with sizes and SHA-256 hashes.
 * InstallAsync fetches each missing part through DownloadPartAsync into a fixed temp folder, joins
 * the parts into one zip, checks its hash, refills the target folder, then writes shortcuts and a
 * current-user uninstall entry. Progress flows back through a callback of Progress objects.
 * Uninstall reverses this using the same registry key, shortcut paths and KillRunning.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace CineAtlasSetup
{
    /// <summary>
    /// One piece of the app archive. Size and Sha256 decide whether a leftover temp file can be
    /// reused and whether a fresh download is accepted.
    /// </summary>
    [DataContract]
    public class Part { [DataMember(Name = "name")] public string Name; [DataMember(Name = "size")] public long Size; [DataMember(Name = "sha256")] public string Sha256; }

    /// <summary>
    /// Parsed from the server's manifest.json. The Parts, concatenated in list order, must give a
    /// zip whose SHA-256 equals Sha256. Exe is combined with the install folder for shortcuts and
    /// the uninstall icon.
    /// </summary>
    [DataContract]
    public class Manifest
    {
        [DataMember(Name = "version")] public string Version;
        [DataMember(Name = "exe")] public string Exe;
        [DataMember(Name = "size")] public long Size;
        [DataMember(Name = "unpacked")] public long Unpacked;
        [DataMember(Name = "sha256")] public string Sha256;
        [DataMember(Name = "parts")] public List<Part> Parts;
    }

    /// <summary>
    /// Passed to the report callback. Done and Total are relative to the current step, so listeners
    /// compute the fraction per report. Speed is set only while downloading.
    /// </summary>
    public class Progress
    {
        public string Step;      // "download" | "verify" | "extract" | "setup"
        public string Status;    // Statuszeile der aktuellen Phase
        public long Done;        // bytes in dieser Phase
        public long Total;
        public double Speed;     // bytes/s, fortlaufend geglättet
    }

    public static class Engine
    {
        public const string AppName = "CineAtlas";
        public const string Publisher = "CineAtlas";
        public const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\CineAtlas";

        /// <summary>
        /// Every manifest and part URL is built by appending a file name, so this must end with a
        /// slash.
        /// </summary>
        public static string BaseUrl = "https://downloads.example/download/win/";

        private static readonly HttpClient Http;

        /// <summary>
        /// Sets the allowed TLS versions before the single shared HttpClient is created and reused
        /// for all requests.
        /// </summary>
        static Engine()
        {
            // TLS 1.2/1.3 erzwingen
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
            Http = new HttpClient();
            Http.Timeout = TimeSpan.FromMinutes(10);
            Http.DefaultRequestHeaders.UserAgent.ParseAdd("CineAtlasSetup/1.0");
        }

        public static string DefaultDir
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "CineAtlas"); }
        }

        public static string InstalledDir()
        {
            // Returns the InstallLocation that InstallAsync stores. The result is null when the
            // key is missing or the value isn't a string.
            using (var rk = Registry.CurrentUser.OpenSubKey(UninstallKey))
                return rk == null ? null : rk.GetValue("InstallLocation") as string;
        }

        public static async Task<Manifest> GetManifestAsync(CancellationToken ct)
        {
            // The tick-count query string makes each URL unique, so a cached copy of the manifest
            // isn't served.
            var url = BaseUrl + "manifest.json?t=" + DateTime.UtcNow.Ticks;
            using (var res = await Http.GetAsync(url, ct))
            {
                res.EnsureSuccessStatusCode();
                using (var s = new MemoryStream(await res.Content.ReadAsByteArrayAsync()))
                    return (Manifest)new DataContractJsonSerializer(typeof(Manifest)).ReadObject(s);
            }
        }

        // ---------- Hashing ----------
        private static string Hex(byte[] h) { return string.Concat(h.Select(b => b.ToString("x2"))); }
        /// <summary>
        /// Produces lowercase hex. Callers compare with OrdinalIgnoreCase, so manifest hashes in
        /// either case match.
        /// </summary>
        public static string Sha256File(string file)
        {
            using (var fs = File.OpenRead(file)) using (var sha = SHA256.Create()) return Hex(sha.ComputeHash(fs));
        }

        // ---------- Installieren ----------
        public static async Task InstallAsync(Manifest m, string dir, bool desktop, bool startMenu,
            Action<Progress> report, CancellationToken ct, bool register = true)
        {
            // The fixed folder name lets parts left by a cancelled or failed run be found and
            // reused by the skip check. The folder is removed only after a successful install.
            var temp = Path.Combine(Path.GetTempPath(), "CineAtlasSetup");
            Directory.CreateDirectory(temp);
            // Progress is cumulative across parts: with parts of 40 and 60 MB, the second starts
            // reporting at 40 MB of 100.
            long total = m.Parts.Sum(p => p.Size);
            long doneBefore = 0;
            var sw = Stopwatch.StartNew();

            for (int i = 0; i < m.Parts.Count; i++)
            {
                var part = m.Parts[i];
                var file = Path.Combine(temp, part.Name);
                // bereits vorhanden & gültig? (Resume nach Abbruch)
                bool skip = File.Exists(file) && new FileInfo(file).Length == part.Size && string.Equals(Sha256File(file), part.Sha256, StringComparison.OrdinalIgnoreCase);
                // Reuse needs a matching length and hash. The length test short-circuits, so
                // truncated files aren't hashed. A reused part still advances doneBefore.
                if (skip)
                {
                    doneBefore += part.Size;
                    report(new Progress { Step = "download", Status = "Paket " + (i + 1) + " von " + m.Parts.Count + " bereits vorhanden", Done = doneBefore, Total = total });
                    continue;
                }
                int attempt = 1;
                // There are at most four attempts. The exception filter lets the fourth failure
                // propagate, and the user's cancellation is always rethrown, never retried.
                for (; ; )
                {
                    ct.ThrowIfCancellationRequested();
                    try
                    {
                        await DownloadPartAsync(part, file, i, m.Parts.Count, doneBefore, total, sw, report, ct);
                        report(new Progress { Step = "verify", Status = "Prüfe Paket " + (i + 1) + " von " + m.Parts.Count + " …", Done = doneBefore + part.Size, Total = total });
                        // A hash mismatch throws IOException, which the retry filter treats like a
                        // network error.
                        var got = await Task.Run(() => Sha256File(file), ct);
                        if (!string.Equals(got, part.Sha256, StringComparison.OrdinalIgnoreCase)) throw new IOException("Prüfsumme stimmt nicht – Datei beschädigt.");
                        break;
                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                    catch (Exception) when (attempt < 4)
                    {
                        // neuer Versuch nach kurzer Pause
                        try { File.Delete(file); } catch { }
                        report(new Progress { Step = "download", Status = "Verbindungsproblem – neuer Versuch (" + (attempt + 1) + "/4) …", Done = doneBefore, Total = total });
                        // Waits 1.5 s, 3 s, then 4.5 s before attempts two to four. Cancellation
                        // during the wait ends the install.
                        await Task.Delay(1500 * attempt, ct);
                        attempt++;
                    }
                }
                doneBefore += part.Size;
            }

            // ---------- zusammensetzen + endgültige Prüfung ----------
            report(new Progress { Step = "verify", Status = "Setze Pakete zusammen und prüfe die Integrität (SHA-256) …", Done = total, Total = total });
            // Parts are joined in manifest order with a 1 MiB copy buffer, because the final hash
            // covers the joined bytes.
            var zip = Path.Combine(temp, "app.zip");
            await Task.Run(() =>
            {
                using (var outfs = File.Create(zip))
                    foreach (Part p in m.Parts)
                    {
                        using (var inFs = File.OpenRead(Path.Combine(temp, p.Name))) inFs.CopyTo(outfs, 1 << 20);
                    }
            }, ct);
            var check = await Task.Run(() => Sha256File(zip), ct);
            if (!string.Equals(check, m.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                // Each part passed its own hash. Without deleting them all, the next run would
                // skip every part and fail here again.
                foreach (var p in m.Parts) { try { File.Delete(Path.Combine(temp, p.Name)); } catch { } }
                throw new IOException("Die heruntergeladene App ist beschädigt (Prüfsumme). Bitte erneut versuchen.");
            }

            // ---------- entpacken ----------
            ct.ThrowIfCancellationRequested();
            report(new Progress { Step = "extract", Status = "Laufende CineAtlas-Fenster werden geschlossen …", Done = 0, Total = 1 });
            // Programs running from the install folder are closed first so their files can be
            // replaced.
            KillRunning(dir);
            await Task.Run(() =>
            {
                // Old contents are cleared on a best-effort basis, ignoring failures, so files no
                // longer in the archive don't linger.
                if (Directory.Exists(dir))
                {
                    foreach (var f in Directory.GetFiles(dir)) TryDelete(f);
                    foreach (var d in Directory.GetDirectories(dir)) { try { Directory.Delete(d, true); } catch { } }
                }
                Directory.CreateDirectory(dir);
                using (var za = ZipFile.OpenRead(zip))
                {
                    // Entries with an empty Name are directory entries. They are dropped, and
                    // folders are created from each file's path instead. Totals use uncompressed
                    // lengths.
                    var entries = za.Entries.Where(e => !string.IsNullOrEmpty(e.Name)).ToList();
                    long totalUnpacked = entries.Sum(e => e.Length);
                    long done = 0;
                    // The trailing separator keeps the prefix check exact: with root C:\A\X\, a
                    // target in C:\A\XY is rejected. Entries resolving outside the folder are
                    // skipped silently.
                    var root = Path.GetFullPath(dir + Path.DirectorySeparatorChar);
                    foreach (var e in entries)
                    {
                        ct.ThrowIfCancellationRequested();
                        var target = Path.GetFullPath(Path.Combine(dir, e.FullName));
                        if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase)) continue; // Zip-Slip-Schutz
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        e.ExtractToFile(target, true);
                        done += e.Length;
                        report(new Progress { Step = "extract", Status = "Entpacke " + e.Name, Done = done, Total = totalUnpacked });
                    }
                }
            }, ct);

            // ---------- Verknüpfungen + Registry ----------
            report(new Progress { Step = "setup", Status = "Verknüpfungen und Systemeintrag werden erstellt …", Done = 1, Total = 1 });
            var exe = Path.Combine(dir, m.Exe);
            // The running setup copies itself into the install folder as the uninstaller the
            // registry points to. The copy is skipped when it already runs from that path.
            var self = Process.GetCurrentProcess().MainModule.FileName;
            var uninst = Path.Combine(dir, "CineAtlasSetup.exe");   // Setup lebt im Programmordner = Deinstallations-Exe
            if (!string.Equals(Path.GetFullPath(self), Path.GetFullPath(uninst), StringComparison.OrdinalIgnoreCase))
                File.Copy(self, uninst, true);
            if (desktop) CreateShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "CineAtlas.lnk"), exe, dir);
            if (startMenu) CreateShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "CineAtlas.lnk"), exe, dir);

            // EstimatedSize is in KiB, clamped to int for the DWORD. DirSize yields 0 if the
            // folder can't be read.
            long sizeKb = DirSize(dir) / 1024;
            // With register false, files and shortcuts are installed, but InstalledDir won't find
            // this install.
            if (register)
            {
                using (var rk = Registry.CurrentUser.CreateSubKey(UninstallKey))
                {
                    rk.SetValue("DisplayName", AppName);
                    rk.SetValue("DisplayVersion", m.Version ?? "1.0.0");
                    rk.SetValue("Publisher", Publisher);
                    rk.SetValue("DisplayIcon", exe);
                    rk.SetValue("InstallLocation", dir);
                    rk.SetValue("UninstallString", "\"" + uninst + "\" --uninstall");
                    rk.SetValue("QuietUninstallString", "\"" + uninst + "\" --uninstall --quiet");
                    rk.SetValue("URLInfoAbout", "https://downloads.example/");
                    rk.SetValue("EstimatedSize", (int)Math.Min(int.MaxValue, sizeKb), RegistryValueKind.DWord);
                    rk.SetValue("NoModify", 1, RegistryValueKind.DWord);
                    rk.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                    rk.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
                }
            }
            // Reached only on success. Any earlier exception leaves the parts for the resume
            // check.
            try { Directory.Delete(temp, true); } catch { }
        }

        private static async Task DownloadPartAsync(Part part, string file, int i, int count,
            long doneBefore, long total, Stopwatch sw, Action<Progress> report, CancellationToken ct)
        {
            // ResponseHeadersRead returns once headers arrive, so the body streams to disk in 64
            // KiB chunks instead of being buffered.
            using (var res = await Http.GetAsync(BaseUrl + part.Name, HttpCompletionOption.ResponseHeadersRead, ct))
            {
                res.EnsureSuccessStatusCode();
                using (var s = await res.Content.ReadAsStreamAsync())
                using (var f = File.Create(file))
                {
                    var buf = new byte[1 << 16];
                    // lastBytes and Done are overall counts across parts, while got counts only
                    // this part. Speed restarts at 0 for each part.
                    long got = 0, lastBytes = doneBefore;
                    double lastT = sw.Elapsed.TotalSeconds, speed = 0;
                    int n;
                    while ((n = await s.ReadAsync(buf, 0, buf.Length, ct)) > 0)
                    {
                        await f.WriteAsync(buf, 0, n, ct);
                        got += n;
                        double t = sw.Elapsed.TotalSeconds;
                        // Reports at most every quarter second, so a part finishing sooner
                        // produces no download report.
                        if (t - lastT >= 0.25)
                        {
                            double instant = (doneBefore + got - lastBytes) / (t - lastT);
                            // With 2,000,000 B/s so far and 750,000 bytes in the last 0.25 s
                            // (3,000,000 B/s), the new speed is 0.7·2,000,000 + 0.3·3,000,000 =
                            // 2,300,000 B/s.
                            speed = speed <= 0 ? instant : speed * 0.7 + instant * 0.3; // geglättet, kein Flackern
                            lastT = t; lastBytes = doneBefore + got;
                            report(new Progress { Step = "download", Status = "Lade Paket " + (i + 1) + " von " + count + " …", Done = doneBefore + got, Total = total, Speed = speed });
                        }
                    }
                }
            }
        }

        // ---------- Deinstallieren ----------
        public static void Uninstall(string dir, bool userData)
        {
            // The order is: close programs, remove shortcuts and the uninstall key, optionally
            // delete roaming user data, then clear the folder. Each removal ignores its own
            // failures.
            KillRunning(dir);
            TryDelete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "CineAtlas.lnk"));
            TryDelete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "CineAtlas.lnk"));
            try { Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false); } catch { }
            if (userData)
            {
                var ud = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CineAtlas");
                try { if (Directory.Exists(ud)) Directory.Delete(ud, true); } catch { }
            }
            // Without a known, existing folder, cleanup stops after shortcuts and registry.
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return;
            var self = Process.GetCurrentProcess().MainModule.FileName;
            // The running executable is skipped here and left to the delayed rmdir below, which
            // waits two seconds so this process can exit first.
            foreach (var f in Directory.GetFiles(dir)) if (!string.Equals(f, self, StringComparison.OrdinalIgnoreCase)) TryDelete(f);
            foreach (var d in Directory.GetDirectories(dir)) { try { Directory.Delete(d, true); } catch { } }
            // A path containing a quote or percent sign is not put into the cmd command line, and
            // the folder is then left in place.
            if (dir.IndexOfAny(new[] { '"', '%' }) >= 0) return;
            // das laufende Setup erst nach Prozessende weg
            Process.Start(new ProcessStartInfo("cmd.exe", "/c timeout /t 2 /nobreak >nul & rmdir /s /q \"" + dir + "\"")
            { CreateNoWindow = true, UseShellExecute = false, WindowStyle = ProcessWindowStyle.Hidden });
        }

        /// <summary>
        /// Closes processes of that name whose executable lies under dir, waiting up to 4 s each.
        /// Processes whose path can't be read or that fail to close are skipped.
        /// </summary>
        private static void KillRunning(string dir)
        {
            if (string.IsNullOrEmpty(dir)) return;
            var target = Path.GetFullPath(dir + Path.DirectorySeparatorChar);
            foreach (var p in Process.GetProcessesByName("CineAtlas"))
            {
                try
                {
                    var path = p.MainModule?.FileName;
                    if (path != null && path.StartsWith(target, StringComparison.OrdinalIgnoreCase))
                    { p.Kill(); p.WaitForExit(4000); }
                }
                catch { }
            }
        }

        private static void TryDelete(string f) { try { if (File.Exists(f)) File.Delete(f); } catch { } }
        /// <summary>
        /// Returns the total bytes of all files below dir, or 0 if enumeration fails anywhere.
        /// </summary>
        private static long DirSize(string dir)
        {
            try { return new DirectoryInfo(dir).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length); }
            catch { return 0; }
        }

        // Verknüpfung ohne COM-Interop-Typlib (WScript.Shell per Late Binding)
        private static void CreateShortcut(string lnk, string target, string workDir)
        {
            // Uses the Windows Script Host shell object by late binding. IconLocation ",0" selects
            // the target's first icon. Failures are swallowed, so a missing shortcut never aborts
            // the install.
            try
            {
                var t = Type.GetTypeFromProgID("WScript.Shell");
                object sh = Activator.CreateInstance(t);
                object sc = t.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, sh, new object[] { lnk });
                var st = sc.GetType();
                st.InvokeMember("TargetPath", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { target });
                st.InvokeMember("WorkingDirectory", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { workDir });
                st.InvokeMember("IconLocation", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { target + ",0" });
                st.InvokeMember("Description", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { "CineAtlas – Drehorte auf der Karte" });
                st.InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, sc, null);
            }
            catch { }
        }

        /// <summary>
        /// Formats bytes as MiB with German decimal commas: one decimal below 104,857,600 bytes,
        /// whole numbers from there on. For example, 52,428,800 gives "50,0 MB" and 209,715,200
        /// gives "200 MB".
        /// </summary>
        public static string Mb(long b) { double mb = b / 1048576.0; return mb.ToString(b >= 104857600 ? "0" : "0.0", new CultureInfo("de-DE")) + " MB"; }
    }
}
