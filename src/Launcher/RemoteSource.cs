/*
 * Reads the update site over HTTP. GetChannelAsync opens the signed channel with the update
 * key and validates it. The manifest and the launcher are blobs the channel names by path, size
 * and SHA-256, and each is refused unless its bytes match both. Chunks are checked against their
 * stored size, inflated when packed, and returned only if the result hashes to the chunk's hash.
 * Any HTTP status other than success throws.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using HunterAcademy.Update;

namespace HunterAcademy.Update.Launcher
{
    internal sealed class RemoteSource
    {
        /// <summary>
        /// The P-256 key the channel is signed with: base64 of the 32-byte X coordinate followed by
        /// the 32-byte Y coordinate, as UpdateSignature.Verify reads it.
        /// </summary>
        public const string PublicKey =
            "3Gok1zQ3npBMjDy+NkxuAscAm5b3qM46vOk6Kt2vKa+CFnGiJZC/zy1SHHSGt4T2z08QxW8axdEJqW31G6vsLg==";

        readonly HttpClient _http;

        /// <summary>
        /// Every path is resolved against baseUrl, so it should end with a slash.
        /// </summary>
        public RemoteSource(string baseUrl)
        {
            _http = new HttpClient { BaseAddress = new Uri(baseUrl) };
        }

        public async Task<ChannelInfo> GetChannelAsync()
        {
            ChannelInfo channel = UpdateSignature.OpenChannel(await FetchAsync(UpdatePaths.Channel), PublicKey);
            if (channel == null)
            {
                throw new InvalidDataException("更新频道签名无效");
            }
            UpdateFeed.ValidateChannel(channel);
            return channel;
        }

        public async Task<UpdateManifest> GetManifestAsync(ChannelInfo channel)
        {
            UpdateManifest manifest = UpdateJson.Read<UpdateManifest>(await FetchBlobAsync(channel.Manifest));
            UpdateFeed.ValidateManifest(manifest, channel.Version);
            return manifest;
        }

        public Task<byte[]> GetLauncherAsync(ChannelInfo channel) { return FetchBlobAsync(channel.Launcher); }

        /// <summary>
        /// Returns the unpacked bytes, which is what the chunk cache holds.
        /// </summary>
        public async Task<byte[]> GetChunkAsync(ChunkRef chunk, CancellationToken cancellation)
        {
            byte[] stored = await FetchAsync(UpdatePaths.Chunk(chunk), cancellation);
            if (stored.Length != chunk.StoredSize)
            {
                throw new InvalidDataException("数据块大小与清单不符");
            }
            byte[] data = chunk.Packed ? ChunkCodec.Unpack(stored, chunk.Size) : stored;
            if (UpdateHash.Sha256(data) != chunk.Hash)
            {
                throw new InvalidDataException("数据块校验失败");
            }
            return data;
        }

        async Task<byte[]> FetchBlobAsync(BlobRef blob)
        {
            byte[] data = await FetchAsync(blob.Path);
            if (data.Length != blob.Size || UpdateHash.Sha256(data) != blob.Sha256)
            {
                throw new InvalidDataException("下载的文件校验失败：" + blob.Path);
            }
            return data;
        }

        async Task<byte[]> FetchAsync(string path, CancellationToken cancellation = default(CancellationToken))
        {
            using (HttpResponseMessage response = await _http.GetAsync(path, cancellation))
            {
                response.EnsureSuccessStatusCode();
                return await response.Content.ReadAsByteArrayAsync();
            }
        }
    }
}
