/*
 * Lays out a package folder tree with an installed 1.0.0 engine and a newer 1.2.0 one, serves it
 * through StandInServer on a free loopback port, and asks SiriusClient for updates of the
 * installed package. The offered package must be 1.2.0, and downloading its URL must return that
 * package's bytes.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using NUnit.Framework;
using Sirius;
using StandIns;

namespace AlphaTests.StandIns
{
    /// <summary>
    /// The update-server client asks the stand-in update server for updates of an installed package and downloads
    /// the package it is offered.
    /// </summary>
    [TestFixture]
    public class SiriusClientTest
    {
        [Test]
        public async Task CheckForUpdatesOffersTheNewerPackageAndDownloadFileFetchesIt()
        {
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            File.WriteAllText(Path.Combine(folder, "standin.json"), "{}");
            // Packages are laid out as updates/package/channel/version, matching the name, channel
            // and semver of the installed package in the request.
            var installed = Directory.CreateDirectory(Path.Combine(folder, "updates", "epa.win.engine", "stable", "1.0.0")).FullName;
            var newer = Directory.CreateDirectory(Path.Combine(folder, "updates", "epa.win.engine", "stable", "1.2.0")).FullName;
            File.WriteAllText(Path.Combine(installed, "engine-1.0.0.zip"), "old engine");
            File.WriteAllText(Path.Combine(newer, "engine-1.2.0.zip"), "new engine");
            // Binding to port 0 lets the OS pick a free port, and the listener is stopped so the
            // server can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var server = new StandInServer(port, folder);
            server.Start();
            try
            {
                var client = new SiriusClient { Host = new Uri($"http://127.0.0.1:{port}"), ConsumerApiToken = "consumer-token" };
                var request = new UpdateRequest
                {
                    product = "epa",
                    semver = "1.0.0",
                    installed_packages = new[] { new InstalledPackage { name = "epa.win.engine", semver = "1.0.0", channel = "stable" } },
                };

                var response = await client.CheckForUpdates(request, CancellationToken.None);
                // Single fails the test if the engine package is missing or more than one version
                // is offered, so 1.0.0 must not be offered back.
                var offered = response.Manifest.Packages.Single(p => p.Name == "epa.win.engine").AvailablePackages.Single();
                var downloaded = new MemoryStream();
                // The download URL comes from the offered package's file hash, not from a path
                // built by the test.
                await client.DownloadFile(new Uri(offered.FileHash.Url), downloaded, CancellationToken.None);

                Assert.AreEqual("1.2.0", offered.Semver);
                Assert.AreEqual("engine-1.2.0.zip", offered.FileHash.OriginalFilename);
                // The downloaded stream is decoded as UTF-8 to compare it with the text written
                // into the 1.2.0 zip.
                Assert.AreEqual("new engine", System.Text.Encoding.UTF8.GetString(downloaded.ToArray()));
            }
            finally
            {
                // The server is disposed before the folder it serves is deleted.
                server.Dispose();
                Directory.Delete(folder, true);
            }
        }
    }
}
