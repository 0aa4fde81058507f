/*
 * Stand-in for the game's update server, which cannot be reached here. "publish" turns a content
 * folder into a version on a site folder: content-addressed chunks, manifest and launcher, and a
 * channel signed with the stand-in's key. Publishing again into the same site keeps the older
 * files and replaces the channel. "serve" serves a site folder over HTTP on 127.0.0.1.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using HunterAcademy.Update;

namespace HunterAcademy.Update.StandIn
{
    public static class UpdateServer
    {
        /// <summary>
        /// The stand-in's P-256 key pair: base64 of X, Y and the private D, 32 bytes each. The
        /// launcher's RemoteSource.PublicKey holds X and Y.
        /// </summary>
        public const string SigningKey = "3Gok1zQ3npBMjDy+NkxuAscAm5b3qM46vOk6Kt2vKa+CFnGiJZC/zy1SHHSGt4T2z08QxW8axdEJqW31G6vsLq5DgZ+1XeD9v/IPxbphuZmWCNp4wTK5mSgvVIhepf0E";

        static int Main(string[] args)
        {
            if (args.Length == 5 && args[0] == "publish")
            {
                Publish(args[1], args[2], args[3], args[4], SigningKey);
                Console.WriteLine("已发布版本 " + args[2] + " 到 " + args[4]);
                return 0;
            }
            if (args.Length == 3 && args[0] == "serve")
            {
                using (new SiteServer(args[1], int.Parse(args[2])))
                {
                    Console.WriteLine("正在提供 " + args[1] + "：http://127.0.0.1:" + args[2] + "/");
                    Thread.Sleep(Timeout.Infinite);
                }
            }
            Console.Error.WriteLine("用法：UpdateServer publish CONTENT VERSION LAUNCHER SITE | serve SITE PORT");
            return 2;
        }

        public static void Publish(string content, string version, string launcher, string site, string signingKey)
        {
            string root = Path.GetFullPath(content).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            UpdateManifest manifest = new UpdateManifest { Version = version };
            foreach (string path in Directory.GetFiles(root, "*", SearchOption.AllDirectories).OrderBy(p => p, StringComparer.Ordinal))
            {
                byte[] data = File.ReadAllBytes(path);
                FileEntry file = new FileEntry
                {
                    Path = path.Substring(root.Length).Replace(Path.DirectorySeparatorChar, '/'),
                    Size = data.Length,
                    Sha256 = UpdateHash.Sha256(data)
                };
                for (int offset = 0; offset < data.Length; offset += UpdateFeed.MaxChunkSize)
                {
                    int size = Math.Min(UpdateFeed.MaxChunkSize, data.Length - offset);
                    byte[] stored = ChunkCodec.Pack(data, offset, size);
                    ChunkRef chunk = new ChunkRef { Hash = UpdateHash.Sha256(data, offset, size), Size = size };
                    // Packed only when deflating made it smaller; otherwise the bytes go as they are.
                    chunk.Packed = stored.Length < size;
                    if (!chunk.Packed) stored = data.Skip(offset).Take(size).ToArray();
                    chunk.StoredSize = stored.Length;
                    Save(site, UpdatePaths.Chunk(chunk), stored);
                    file.Chunks.Add(chunk);
                }
                manifest.Files.Add(file);
            }

            byte[] manifestBytes = UpdateJson.Write(manifest);
            byte[] launcherBytes = File.ReadAllBytes(launcher);
            ChannelInfo channel = new ChannelInfo
            {
                Version = version,
                PublishedAt = DateTime.UtcNow.ToString("o"),
                Manifest = Blob(manifestBytes, UpdatePaths.Manifest),
                Launcher = Blob(launcherBytes, UpdatePaths.Launcher),
                LaunchFile = UpdateFeed.GameExecutable
            };
            Save(site, channel.Manifest.Path, manifestBytes);
            Save(site, channel.Launcher.Path, launcherBytes);
            Save(site, UpdatePaths.Channel, Sign(channel, signingKey));
        }

        /// <summary>
        /// Returns the channel file: the channel's JSON as the body and an ECDSA P-256 signature
        /// over it with SHA-256, 64 bytes r followed by s.
        /// </summary>
        public static byte[] Sign(ChannelInfo channel, string signingKey)
        {
            byte[] body = UpdateJson.Write(channel);
            byte[] key = Convert.FromBase64String(signingKey);
            ECParameters parameters = new ECParameters
            {
                Curve = ECCurve.NamedCurves.nistP256,
                Q = new ECPoint { X = key.Take(32).ToArray(), Y = key.Skip(32).Take(32).ToArray() },
                D = key.Skip(64).ToArray()
            };
            using (ECDsa ecdsa = ECDsa.Create(parameters))
            {
                return UpdateJson.Write(new SignedChannel
                {
                    BodyBase64 = Convert.ToBase64String(body),
                    SignatureBase64 = Convert.ToBase64String(ecdsa.SignData(body, HashAlgorithmName.SHA256))
                });
            }
        }

        static BlobRef Blob(byte[] data, Func<string, string> path)
        {
            string sha256 = UpdateHash.Sha256(data);
            return new BlobRef { Path = path(sha256), Size = data.Length, Sha256 = sha256 };
        }

        static void Save(string site, string path, byte[] data)
        {
            string target = Path.Combine(site, path);
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.WriteAllBytes(target, data);
        }
    }

    /// <summary>
    /// Serves the files under a site folder on 127.0.0.1 until disposed, one request at a time,
    /// and answers 404 for a file that is not there. Served lists the paths it answered with a
    /// file.
    /// </summary>
    public sealed class SiteServer : IDisposable
    {
        public readonly ConcurrentQueue<string> Served = new ConcurrentQueue<string>();
        readonly HttpListener _listener = new HttpListener();
        readonly string _site;

        public SiteServer(string site, int port)
        {
            _site = site;
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            _listener.Start();
            new Thread(Run) { IsBackground = true }.Start();
        }

        void Run()
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = _listener.GetContext(); }
                catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException) { return; }
                string path = Uri.UnescapeDataString(context.Request.Url.AbsolutePath).TrimStart('/');
                string file = Path.Combine(_site, path);
                try
                {
                    if (path.Length > 0 && File.Exists(file))
                    {
                        byte[] data = File.ReadAllBytes(file);
                        context.Response.ContentLength64 = data.Length;
                        context.Response.OutputStream.Write(data, 0, data.Length);
                        Served.Enqueue(path);
                    }
                    else
                    {
                        context.Response.StatusCode = 404;
                    }
                    context.Response.Close();
                }
                catch (HttpListenerException) { }
                Console.WriteLine(context.Response.StatusCode + " " + path);
            }
        }

        public void Dispose() { _listener.Close(); }
    }
}
