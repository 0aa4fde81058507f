/*
 * Defines the JSON contracts for the update channel and version manifest, and the checks every
 * value must pass before it is used. UpdateSignature.OpenChannel verifies an ECDSA P-256 signature
 * over the channel body and only then deserializes it. UpdateFeed.ValidateChannel ties the
 * manifest and launcher paths to their hashes, and ValidateManifest checks each file path, hash
 * and chunk list in the manifest fetched from there. UpdatePaths builds the relative paths,
 * UpdateHash produces the lowercase hex the grammar expects, and ChunkCodec deflates chunks and
 * inflates them back to exactly their declared size.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.IO.Compression;

namespace HunterAcademy.Update
{
    // Every string the installer will act on is checked against a fixed grammar.
    // Constraining the grammar (rather than filtering) means nothing outside it is
    // ever used.
    public static class UpdateFeed
    {
        public const string BaseUrl = "https://update.example/game-update/hunter-academy/";
        /// <summary>
        /// Required both as the channel's launch file and as a non-empty file in the manifest, so
        /// the launched name is always one the manifest installs.
        /// </summary>
        public const string GameExecutable = "HunterAcademy.exe";

        /// <summary>
        /// Upper bound on a chunk's unpacked size, enforced per chunk in ValidateManifest.
        /// </summary>
        public const int MaxChunkSize = 4 * 1024 * 1024;

        // Upper bound for the metadata blobs named by the channel. A tampered
        // channel could otherwise claim Int64.MaxValue.
        public const int MaxMetadataSize = 16 * 1024 * 1024;

        /// <summary>
        /// Exactly 64 lowercase hex digits, the form UpdateHash.Hex gives for SHA-256. \A and \z
        /// are used instead of ^ and $, because $ would also accept a trailing newline.
        /// </summary>
        static readonly Regex Hash = new Regex(@"\A[0-9a-f]{64}\z");
        /// <summary>
        /// Starts with a letter or digit and is at most 64 characters long, so a version can never
        /// begin with a dot or a dash.
        /// </summary>
        static readonly Regex Version = new Regex(@"\A[a-zA-Z0-9][a-zA-Z0-9._-]{0,63}\z");
        /// <summary>
        /// Matches Windows reserved device names, with or without digits. ValidPath applies it to
        /// the text before a part's first dot, so "nul.txt" is rejected as well.
        /// </summary>
        static readonly Regex Device = new Regex(
            @"\A(?:CON|PRN|AUX|NUL|COM[0-9¹²³]|LPT[0-9¹²³])\z", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        public static void ValidateChannel(ChannelInfo channel)
        {
            // The manifest and launcher paths must equal the ones UpdatePaths derives from their
            // hashes, so a channel can only name content addressed by its own digest.
            if (channel == null || !ValidVersion(channel.Version) ||
                channel.LaunchFile != UpdateFeed.GameExecutable ||
                !ValidBlob(channel.Manifest) ||
                channel.Manifest.Path != UpdatePaths.Manifest(channel.Manifest.Sha256) ||
                !ValidBlob(channel.Launcher) ||
                channel.Launcher.Path != UpdatePaths.Launcher(channel.Launcher.Sha256))
            {
                throw new InvalidDataException("更新频道格式无效");
            }
        }

        public static void ValidateManifest(UpdateManifest manifest, string version)
        {
            if (manifest == null || manifest.Files == null || !ValidVersion(version) || manifest.Version != version)
            {
                throw new InvalidDataException("版本清单格式无效");
            }

            // Compared case-insensitively because Windows paths are, so "A.dat" and "a.dat" count
            // as duplicates.
            var files = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var directories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var file in manifest.Files)
            {
                if (file == null || !ValidPath(file.Path) || !files.Add(file.Path) ||
                    directories.Contains(file.Path) || !ValidHash(file.Sha256) ||
                    file.Chunks == null || file.Size < 0)
                {
                    throw new InvalidDataException("版本清单含无效或重复的文件");
                }

                // Walks every ancestor directory from deepest to shallowest. For "data/maps/a.bin"
                // it tries "data/maps" and then "data". A later "data/maps/b.bin" stops at once,
                // because "data/maps" is already known and so are all its ancestors.
                for (int slash = file.Path.LastIndexOf('/'); slash >= 0; slash = file.Path.LastIndexOf('/', slash - 1))
                {
                    string directory = file.Path.Substring(0, slash);
                    // A file may not share its path with a directory that another entry needs. The
                    // reverse case is caught above by directories.Contains.
                    if (files.Contains(directory))
                        throw new InvalidDataException("版本清单的文件与目录路径冲突");
                    if (!directories.Add(directory))
                        break;
                }

                long size = 0;
                foreach (var chunk in file.Chunks)
                {
                    // An unpacked chunk must be stored at exactly its size. A packed chunk's
                    // stored size may not exceed its unpacked size.
                    if (chunk == null || !ValidHash(chunk.Hash) || chunk.Size < 1 ||
                        chunk.Size > UpdateFeed.MaxChunkSize || chunk.StoredSize < 1 ||
                        (chunk.Packed ? chunk.StoredSize > chunk.Size : chunk.StoredSize != chunk.Size))
                    {
                        throw new InvalidDataException("版本清单含无效的数据块");
                    }
                    // Summed in a long. Chunk sizes are at most 4 MiB each, but a file can hold
                    // many chunks.
                    size += chunk.Size;
                }
                if (size != file.Size)
                {
                    throw new InvalidDataException("文件大小与数据块清单不一致");
                }
            }

            // The game is launched by this name after a successful install, so
            // the manifest must carry it.
            if (!manifest.Files.Any(file => file.Path == UpdateFeed.GameExecutable && file.Size > 0))
                throw new InvalidDataException("版本清单缺少游戏程序：" + UpdateFeed.GameExecutable);
        }

        public static bool ValidHash(string hash) { return hash != null && Hash.IsMatch(hash); }

        static bool ValidVersion(string version) { return version != null && Version.IsMatch(version); }

        /// <summary>
        /// Caps the declared size at MaxMetadataSize, so a size read from the channel is never
        /// trusted beyond 16 MiB.
        /// </summary>
        static bool ValidBlob(BlobRef blob)
        {
            return blob != null && ValidHash(blob.Sha256) && blob.Size > 0 &&
                   blob.Size <= UpdateFeed.MaxMetadataSize;
        }

        /// <summary>
        /// Paths use forward slashes. An empty part (from "a//b", a leading slash or a trailing
        /// slash) fails the Length check, and ".." fails because it ends in a dot.
        /// </summary>
        static bool ValidPath(string path)
        {
            // Every part must also avoid characters and device names Windows
            // reserves -- otherwise a patch can still fail part-way through.
            return !String.IsNullOrEmpty(path) && path.Split('/')
                .All(part => part.Length > 0 && part.Length <= 255 &&
                             part[part.Length - 1] != '.' && part[part.Length - 1] != ' ' &&
                             !part.Any(ch => ch < 32 || "\\:<>|?*\"".IndexOf(ch) >= 0) &&
                             !Device.IsMatch(part.Split('.')[0].TrimEnd(' ')));
        }
    }

    public static class UpdatePaths
    {
        public const string Channel = "stable.json";

        public static string Manifest(string sha256) { return "manifests/" + sha256 + ".json"; }

        /// <summary>
        /// Shards by the first two hex digits. A packed chunk whose hash starts "ab", with
        /// StoredSize 1000, maps to "chunks/ab/&lt;hash&gt;.1000". Unpacked chunks have no suffix,
        /// so the same hash stored both ways gets two distinct paths.
        /// </summary>
        public static string Chunk(ChunkRef chunk)
        {
            return "chunks/" + chunk.Hash.Substring(0, 2) + "/" + chunk.Hash +
                   (chunk.Packed ? "." + chunk.StoredSize.ToString(System.Globalization.CultureInfo.InvariantCulture) : "");
        }

        public static string Launcher(string sha256) { return "launcher/" + sha256 + ".exe"; }
    }

    public static class UpdateJson
    {
        /// <summary>
        /// A new serializer is built for each call. The result is the UTF-8 JSON the DataContract
        /// attributes describe.
        /// </summary>
        public static byte[] Write<T>(T value)
        {
            using (var stream = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(T)).WriteObject(stream, value);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Throws a SerializationException on malformed JSON. Fields that are missing stay at their
        /// defaults, which is why the Validate methods check for null.
        /// </summary>
        public static T Read<T>(byte[] data)
        {
            using (var stream = new MemoryStream(data))
                return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream);
        }
    }

    public static class UpdateHash
    {
        public static string Sha256(byte[] data, int offset, int count)
        {
            using (SHA256 sha = SHA256.Create())
                return Hex(sha.ComputeHash(data, offset, count));
        }

        public static string Sha256(byte[] data)
        {
            return Sha256(data, 0, data.Length);
        }

        public static string Sha256File(string path)
        {
            using (SHA256 sha = SHA256.Create())
            using (var stream = File.OpenRead(path))
                return Hex(sha.ComputeHash(stream));
        }

        /// <summary>
        /// Two lowercase digits per byte, so the 32 bytes of a SHA-256 digest give exactly the 64
        /// characters the Hash pattern accepts.
        /// </summary>
        public static string Hex(byte[] bytes)
        {
            var sb = new StringBuilder(bytes.Length * 2);
            foreach (byte b in bytes) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }
    }

    public static class ChunkCodec
    {
        public static byte[] Pack(byte[] data, int offset, int count)
        {
            using (var stream = new MemoryStream())
            {
                // leaveOpen is true so that disposing the deflate stream writes the final block
                // into the still-open MemoryStream before ToArray reads it.
                using (var deflate = new DeflateStream(stream, CompressionLevel.Optimal, true))
                    deflate.Write(data, offset, count);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Inflates into a buffer of exactly size bytes. The result must fill it exactly: a short
        /// stream throws inside the loop, and a stream with even one byte left over throws after
        /// it.
        /// </summary>
        public static byte[] Unpack(byte[] stored, int size)
        {
            var output = new byte[size];
            using (var deflate = new DeflateStream(new MemoryStream(stored), CompressionMode.Decompress))
            {
                for (int got = 0; got < size;)
                {
                    int n = deflate.Read(output, got, size - got);
                    if (n == 0) throw new InvalidDataException("块解压长度不足");
                    got += n;
                }
                if (deflate.ReadByte() != -1) throw new InvalidDataException("块解压长度超出清单");
            }
            return output;
        }
    }

    public static class UpdateSignature
    {
        public static bool Verify(byte[] body, byte[] signature, string publicKeyBase64)
        {
            // The key is 64 raw bytes: the 32-byte X coordinate followed by the 32-byte Y
            // coordinate of a P-256 point. The signature is 64 bytes, r followed by s.
            byte[] raw = Convert.FromBase64String(publicKeyBase64);
            if (raw.Length != 64 || signature.Length != 64) return false;

            var parameters = new ECParameters
            {
                Curve = ECCurve.NamedCurves.nistP256,
                Q = new ECPoint { X = Slice(raw, 0), Y = Slice(raw, 32) }
            };
            using (ECDsa ecdsa = ECDsa.Create(parameters))
                return ecdsa.VerifyData(body, signature, HashAlgorithmName.SHA256);
        }

        /// <summary>
        /// Returns null when the signature does not match. The body is deserialized as ChannelInfo
        /// only after it has been verified, and Base64 or JSON errors propagate as exceptions.
        /// </summary>
        public static ChannelInfo OpenChannel(byte[] channelFile, string publicKeyBase64)
        {
            SignedChannel signed = UpdateJson.Read<SignedChannel>(channelFile);
            byte[] body = Convert.FromBase64String(signed.BodyBase64);
            byte[] signature = Convert.FromBase64String(signed.SignatureBase64);
            return Verify(body, signature, publicKeyBase64) ? UpdateJson.Read<ChannelInfo>(body) : null;
        }

        static byte[] Slice(byte[] src, int offset)
        {
            var dst = new byte[32];
            Buffer.BlockCopy(src, offset, dst, 0, 32);
            return dst;
        }
    }

    [DataContract]
    public sealed class SignedChannel
    {
        [DataMember(Name = "body", Order = 0)] public string BodyBase64;
        [DataMember(Name = "sig", Order = 1)] public string SignatureBase64;
    }

    [DataContract]
    public sealed class ChannelInfo
    {
        [DataMember(Name = "version", Order = 0)] public string Version;
        [DataMember(Name = "published", Order = 1)] public string PublishedAt;
        [DataMember(Name = "manifest", Order = 2)] public BlobRef Manifest;
        [DataMember(Name = "launcher", Order = 3)] public BlobRef Launcher;
        [DataMember(Name = "launch", Order = 4)] public string LaunchFile;
    }

    [DataContract]
    public sealed class BlobRef
    {
        [DataMember(Name = "path", Order = 0)] public string Path;
        [DataMember(Name = "size", Order = 1)] public long Size;
        [DataMember(Name = "sha256", Order = 2)] public string Sha256;
    }

    [DataContract]
    public sealed class UpdateManifest
    {
        [DataMember(Name = "version", Order = 0)] public string Version;
        [DataMember(Name = "files", Order = 1)] public List<FileEntry> Files = new List<FileEntry>();
    }

    [DataContract]
    public sealed class FileEntry
    {
        [DataMember(Name = "path", Order = 0)] public string Path;
        [DataMember(Name = "size", Order = 1)] public long Size;
        [DataMember(Name = "sha256", Order = 2)] public string Sha256;
        [DataMember(Name = "chunks", Order = 3)] public List<ChunkRef> Chunks = new List<ChunkRef>();
    }

    // Short names keep the JSON small.
    [DataContract]
    public sealed class ChunkRef
    {
        [DataMember(Name = "h", Order = 0)] public string Hash;
        [DataMember(Name = "n", Order = 1)] public int Size;
        [DataMember(Name = "s", Order = 2)] public int StoredSize;
        [DataMember(Name = "z", Order = 3)] public bool Packed;
    }
}
