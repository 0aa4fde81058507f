/*
 * Test helper: a temporary folder holding sample content, a stand-in update site published from it
 * with the stand-in server's own code, and that site served on a free port of 127.0.0.1. The
 * running test host's exe is published as the launcher, so no session restarts it.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Windows.Forms;
using HunterAcademy.Update.Launcher;
using HunterAcademy.Update.StandIn;

namespace HunterAcademy.Update.Tests
{
    internal sealed class StandInSite : IDisposable
    {
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "launcher-tests", Guid.NewGuid().ToString("N"));
        public readonly SiteServer Server;
        public readonly RemoteSource Remote;

        /// <summary>
        /// Publishes version 1.0: a game exe that records the folder it was started in, a 5 MB file
        /// of random bytes (two chunks, stored as they are) and a text file that packing shrinks.
        /// </summary>
        public StandInSite()
        {
            Write("HunterAcademy.exe", Encoding.ASCII.GetBytes("#!/bin/sh\npwd > \"$0.started\"\n"));
            byte[] noise = new byte[5000000];
            new Random(7).NextBytes(noise);
            Write("data/textures.pak", noise);
            Write("data/levels.txt", Encoding.ASCII.GetBytes(string.Join("\n", Enumerable.Range(0, 20000))));
            Publish("1.0");
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Server = new SiteServer(SitePath, port);
            Remote = new RemoteSource("http://127.0.0.1:" + port + "/");
        }

        public string ContentPath { get { return Path.Combine(Dir, "content"); } }
        public string SitePath { get { return Path.Combine(Dir, "site"); } }
        public int ChunksServed { get { return Server.Served.Count(path => path.StartsWith("chunks/")); } }

        public void Write(string path, byte[] data)
        {
            string file = LocalInstall.Native(ContentPath, path);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllBytes(file, data);
        }

        public void Publish(string version)
        {
            UpdateServer.Publish(ContentPath, version, Application.ExecutablePath, SitePath, UpdateServer.SigningKey);
        }

        public void Dispose()
        {
            Server.Dispose();
            LocalInstall.TryDeleteDir(Dir);
        }
    }
}
