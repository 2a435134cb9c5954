/*
 * Tests the updater against a release list served over HTTP on the loopback address. Serve starts
 * the server, and RELEASES_HOST points the updater at it. Each test then types "casprep update"
 * and "casprep update install", plays two frames after each, and checks the chosen version, the
 * files staged for the patcher, or the failure message. The running version is 1.4.0, the one the
 * "up to date" message names.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading.Tasks;
using BepInEx;
using Xunit;

namespace CasPrepared.Tests
{
    public class UpdaterTests
    {
        /// <summary>
        /// A zip built once, with one entry, CasPrepared/notes.txt; it is served for every
        /// download.
        /// </summary>
        private static readonly byte[] Zip = MakeZip();

        private static byte[] MakeZip()
        {
            var bytes = new MemoryStream();
            // leaveOpen is true so the MemoryStream stays usable once the archive is disposed;
            // disposing the archive first is what completes the zip bytes read by ToArray.
            using (var zip = new ZipArchive(bytes, ZipArchiveMode.Create, true))
            using (var writer = new StreamWriter(zip.CreateEntry("CasPrepared/notes.txt").Open()))
                writer.Write("new notes");
            return bytes.ToArray();
        }

        /// <summary>
        /// The releases API on this machine: the list at /repos/.../releases, the zip elsewhere.
        /// RELEASES_HOST points the updater's fixed URL here.
        /// </summary>
        private static void Serve(string releases)
        {
            // Port 0 lets the system pick a free port; the listener is stopped so that
            // HttpListener can take that port.
            var port = new TcpListener(IPAddress.Loopback, 0);
            port.Start();
            string host = "http://localhost:" + ((IPEndPoint)port.LocalEndpoint).Port + "/";
            port.Stop();
            var listener = new HttpListener();
            listener.Prefixes.Add(host);
            listener.Start();
            Environment.SetEnvironmentVariable("RELEASES_HOST", host);
            Task.Run(() =>
            {
                while (listener.IsListening)
                {
                    var context = listener.GetContext();
                    // Paths ending in /releases get the list with HOST/ replaced by the real
                    // address; every other path gets the zip.
                    byte[] body = context.Request.Url.AbsolutePath.EndsWith("/releases")
                        ? System.Text.Encoding.UTF8.GetBytes(releases.Replace("HOST/", host)) : Zip;
                    context.Response.OutputStream.Write(body);
                    context.Response.Close();
                }
            });
        }

        /// <summary>
        /// A release JSON with one CasPrepared.zip asset on the local server, and a "sha256:"
        /// digest only when one is given.
        /// </summary>
        private static string Release(string tag, string extra = "", string digest = null)
            => $"{{\"tag_name\":\"{tag}\"{extra},\"assets\":[{{\"name\":\"CasPrepared.zip\",\"browser_download_url\":\"HOST/CasPrepared.zip\"{(digest != null ? ",\"digest\":\"sha256:" + digest + "\"" : "")}}}]}}";

        /// <summary>
        /// Lowercase hex SHA-256 of Zip, which matches the download.
        /// </summary>
        private static string Sha => Convert.ToHexString(SHA256.HashData(Zip)).ToLowerInvariant();

        [Fact]
        public void InstallPicksTheHighestStableNewerReleaseAndStagesItWithTheInstaller()
        {
            Game.Start();
            // The list holds a draft, a prerelease, "1.8.0" without a v, v1.5.0 with a correct
            // digest, and v1.4.1; the expected pick is 1.5.0.
            Serve("[" + Release("v9.9.9", ",\"draft\":true") + "," + Release("v2.0.0", ",\"prerelease\":true") + ","
                + Release("1.8.0") + "," + Release("v1.5.0", "", Sha) + "," + Release("v1.4.1") + "]");
            Game.Type("casprep update");
            Game.Frames(2);
            Assert.Equal("1.5.0", Updater.LatestVersion);
            Game.Type("casprep update install");
            Game.Frames(2);
            Assert.Equal(Updater.State.Ready, Updater.Current);
            // The staging folder that the installer in updater/Patcher.cs reads at the next start:
            // the zip's contents go under files, and update.txt starts with the version.
            string staging = Path.Combine(Paths.CachePath, "CasPreparedUpdate", "CasPrepared");
            Assert.Equal("new notes", File.ReadAllText(Path.Combine(staging, "files", "notes.txt")));
            Assert.StartsWith("version=1.5.0", File.ReadAllText(Path.Combine(staging, "update.txt")));
            Assert.True(File.Exists(Path.Combine(Paths.PatcherPluginPath, "CasPrepared", "CasPrepared.Updater.dll")));
        }

        /// <summary>
        /// badhash serves a digest that does not match Sha, noasset serves a release with no
        /// assets, and older serves v1.3.9, below the running 1.4.0.
        /// </summary>
        [Theory]
        [InlineData("badhash", "the download does not match its SHA-256, nothing was installed")]
        [InlineData("noasset", "CasPrepared 1.6.0 is out, but its download is missing.")]
        [InlineData("older", "CasPrepared 1.4.0 is up to date.")]
        public void FailedUpdatesEndWithTheirMessage(string release, string message)
        {
            Game.Start();
            Serve(release switch
            {
                "badhash" => "[" + Release("v1.6.0", "", new string('0', 64)) + "]",
                "noasset" => "[{\"tag_name\":\"v1.6.0\",\"assets\":[]}]",
                _ => "[" + Release("v1.3.9") + "]"
            });
            Game.Type("casprep update");
            Game.Frames(2);
            // Cleared after the check, so only the install step's messages are searched.
            UnityEngine.Engine.Output.Clear();
            Game.Type("casprep update install");
            Game.Frames(2);
            Assert.Contains(UnityEngine.Engine.Output, l => l.Contains(message));
        }
    }
}
