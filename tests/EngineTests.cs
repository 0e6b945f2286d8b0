/*
 * Runs the installer engine end to end against a local HTTP server that serves an app folder built
 * by the fixture, and checks the results on disk and in the current user's registry. One
 * ServerFixture instance is shared by every test in the collection. Each test's constructor run
 * resets Engine.BaseUrl, the download cache folder and the uninstall key, so tests start clean
 * whatever the previous one left behind. Tests install into fresh folders and read the Progress
 * reports collected through the callback.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Xunit;

namespace CineAtlasSetup.Tests
{
    /// <summary>
    /// Starts the download-server stand-in from stubs/ on a free loopback port, serving an app
    /// folder made here, and points Engine.BaseUrl at it as --base does.
    /// </summary>
    public sealed class ServerFixture : IDisposable
    {
        /// <summary>
        /// Rebuilt from scratch on every fixture start, so the served content is always the same
        /// two files.
        /// </summary>
        public readonly string App = Path.Combine(Path.GetTempPath(), "cineatlas-test-app");
        public readonly string Url;
        readonly Process server;

        public ServerFixture()
        {
            if (Directory.Exists(App)) Directory.Delete(App, true);
            Directory.CreateDirectory(Path.Combine(App, "data"));
            File.WriteAllText(Path.Combine(App, "CineAtlas.exe"), "app v2");
            // 200,000 generated bytes, so this file is large enough to be worth comparing byte for
            // byte after the install.
            File.WriteAllBytes(Path.Combine(App, "data", "locations.db"), Enumerable.Range(0, 200000).Select(i => (byte)(i * 7)).ToArray());
            // Walks up from the test output folder until it reaches the directory that holds
            // stubs/download_server.py.
            var root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "stubs", "download_server.py"))) root = Path.GetDirectoryName(root);
            server = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(root, "stubs", "download_server.py") + "\" \"" + App + "\"")
            { UseShellExecute = false, RedirectStandardOutput = true });
            // The server's first output line is taken as its base URL; this read blocks until the
            // server prints it.
            Url = server.StandardOutput.ReadLine();
        }

        /// <summary>
        /// Errors from Kill are ignored, so a server that has already exited does not fail
        /// teardown.
        /// </summary>
        public void Dispose() { try { server.Kill(); } catch { } }
    }

    /// <summary>
    /// Serial execution is required because the tests share the static Engine.BaseUrl, the cache
    /// folder and the registry key.
    /// </summary>
    [CollectionDefinition("Engine", DisableParallelization = true)]
    public class EngineCollection : ICollectionFixture<ServerFixture> { }

    [Collection("Engine")]
    public class EngineTests
    {
        static readonly string Temp = Path.Combine(Path.GetTempPath(), "CineAtlasSetup");
        readonly ServerFixture server;

        public EngineTests(ServerFixture server)
        {
            this.server = server;
            // Reassigned before every test because the manifest-failure test points BaseUrl at a
            // dead port.
            Engine.BaseUrl = server.Url;
            if (Directory.Exists(Temp)) Directory.Delete(Temp, true);
            // The false argument makes this a no-op when no key exists.
            Registry.CurrentUser.DeleteSubKeyTree(Engine.UninstallKey, false);
        }

        static string NewDir()
        {
            var dir = Path.Combine(Path.GetTempPath(), "cineatlas-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        static async Task<List<Progress>> Install(Manifest m, string dir, bool register = true)
        {
            var seen = new List<Progress>();
            // Progress is recorded in the order the engine reports it; the final argument decides
            // whether an uninstall entry is written.
            await Engine.InstallAsync(m, dir, true, true, seen.Add, CancellationToken.None, register);
            return seen;
        }

        [Fact]
        public async Task Install_over_an_earlier_install_replaces_its_files_and_registers_it()
        {
            var dir = NewDir();
            File.WriteAllText(Path.Combine(dir, "CineAtlas.exe"), "app v1");
            File.WriteAllText(Path.Combine(dir, "stale.txt"), "old");

            var m = await Engine.GetManifestAsync(CancellationToken.None);
            var seen = await Install(m, dir);

            Assert.Equal("app v2", File.ReadAllText(Path.Combine(dir, "CineAtlas.exe")));
            Assert.Equal(File.ReadAllBytes(Path.Combine(server.App, "data", "locations.db")), File.ReadAllBytes(Path.Combine(dir, "data", "locations.db")));
            // A file that is not in the served app does not survive an install over an existing
            // folder.
            Assert.False(File.Exists(Path.Combine(dir, "stale.txt")));
            Assert.True(File.Exists(Path.Combine(dir, "CineAtlasSetup.exe")));
            Assert.Equal(dir, Engine.InstalledDir());
            // The cache folder is gone after a successful install.
            Assert.False(Directory.Exists(Temp));
            // A part that downloads within 0.25 s reports no "download" progress of its own.
            var steps = seen.Select(p => p.Step).Where((s, i) => i == 0 || s != seen[i - 1].Step);
            Assert.Matches("^((download,)?verify,)+extract,setup$", string.Join(",", steps));
        }

        [Fact]
        public async Task Self_test_install_writes_no_uninstall_entry()
        {
            var dir = NewDir();
            await Install(await Engine.GetManifestAsync(CancellationToken.None), dir, false);

            Assert.True(File.Exists(Path.Combine(dir, "CineAtlas.exe")));
            Assert.Null(Registry.CurrentUser.OpenSubKey(Engine.UninstallKey));
        }

        [Fact]
        public async Task Resume_skips_a_part_already_verified()
        {
            var m = await Engine.GetManifestAsync(CancellationToken.None);
            Directory.CreateDirectory(Temp);
            // The first part is placed in the cache unchanged from the server, so the engine finds
            // it complete before downloading.
            using (var web = new WebClient()) web.DownloadFile(server.Url + m.Parts[0].Name, Path.Combine(Temp, m.Parts[0].Name));

            var seen = await Install(m, NewDir());

            Assert.Contains(seen, p => p.Status == "Paket 1 von 3 bereits vorhanden");
        }

        [Fact]
        public async Task A_part_that_never_matches_its_checksum_fails_after_four_attempts()
        {
            var m = await Engine.GetManifestAsync(CancellationToken.None);
            // Every download of this part fails verification, so each attempt is retried until
            // none are left.
            m.Parts[1].Sha256 = new string('0', 64);
            var seen = new List<Progress>();

            await Assert.ThrowsAsync<IOException>(() => Engine.InstallAsync(m, NewDir(), false, false, seen.Add, CancellationToken.None, false));

            // Four attempts give three retry messages, one before each attempt after the first.
            Assert.Equal(3, seen.Count(p => p.Status.StartsWith("Verbindungsproblem")));
        }

        [Fact]
        public async Task A_bad_archive_fails_and_deletes_the_cached_parts()
        {
            var m = await Engine.GetManifestAsync(CancellationToken.None);
            // The parts still verify, but the archive check fails after they are joined.
            m.Sha256 = new string('0', 64);
            var dir = NewDir();

            await Assert.ThrowsAsync<IOException>(() => Install(m, dir));

            Assert.All(m.Parts, p => Assert.False(File.Exists(Path.Combine(Temp, p.Name))));
            // A failed install leaves the target folder empty.
            Assert.Empty(Directory.GetFileSystemEntries(dir));
        }

        [Fact]
        public async Task Manifest_fetch_without_a_server_throws()
        {
            // Binding to port 0 gets a free port; stopping the listener right away leaves nothing
            // listening there, so the connection is refused.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Engine.BaseUrl = "http://127.0.0.1:" + port + "/";

            await Assert.ThrowsAnyAsync<Exception>(() => Engine.GetManifestAsync(CancellationToken.None));
        }

        [Fact]
        public async Task Uninstall_removes_files_entry_user_data_and_the_folder()
        {
            var dir = NewDir();
            await Install(await Engine.GetManifestAsync(CancellationToken.None), dir);
            var userData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CineAtlas");
            Directory.CreateDirectory(userData);

            Engine.Uninstall(dir, true);

            Assert.False(File.Exists(Path.Combine(dir, "CineAtlas.exe")));
            Assert.False(Directory.Exists(Path.Combine(dir, "data")));
            Assert.Null(Registry.CurrentUser.OpenSubKey(Engine.UninstallKey));
            Assert.False(Directory.Exists(userData));
            // The folder may disappear only after Uninstall returns, so the test polls up to 50
            // times at 200 ms, about 10 s.
            for (int i = 0; i < 50 && Directory.Exists(dir); i++) await Task.Delay(200);
            Assert.False(Directory.Exists(dir));
        }

        [Fact]
        public void Mb_shows_one_decimal_below_100_MB_and_none_from_there()
        {
            // 52428800 bytes divided by 1024 × 1024 is 50, shown with one decimal and a comma as
            // separator.
            Assert.Equal("50,0 MB", Engine.Mb(52428800));
            // 157286400 / 1048576 = 150, shown without decimals.
            Assert.Equal("150 MB", Engine.Mb(157286400));
        }
    }
}
