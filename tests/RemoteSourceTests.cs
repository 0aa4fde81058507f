/*
 * RemoteSource against the stand-in update server: the signed channel, and the size and hash
 * checks on the manifest and on chunks.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using HunterAcademy.Update.StandIn;
using Xunit;

namespace HunterAcademy.Update.Tests
{
    public class RemoteSourceTests
    {
        // A second P-256 key pair, X, Y and D, that the launcher does not trust.
        const string OtherKey = "jmD0jXE2HJqvlNLibSaVLNXkYI/oMZN7eoNhhO0MVnEf+wFVksIIzHVDljss4LqK0Q5czsLkKKylkcdfsDLA7wr/CpzbPPX/rmPD3Gmh4/bJUGiI2K0R8Q7qmM3H1+cL";

        [Fact]
        public async Task ChannelSignedWithTheStandInKeyOpens()
        {
            using (StandInSite site = new StandInSite())
            {
                ChannelInfo channel = await site.Remote.GetChannelAsync();
                Assert.Equal("1.0", channel.Version);
                Assert.Equal("1.0", (await site.Remote.GetManifestAsync(channel)).Version);
            }
        }

        [Fact]
        public async Task ChangedBodyOrAnotherKeyIsRefused()
        {
            using (StandInSite site = new StandInSite())
            {
                string path = Path.Combine(site.SitePath, UpdatePaths.Channel);
                ChannelInfo channel = await site.Remote.GetChannelAsync();

                // Only the body changes and the old signature stays, so verification fails.
                // RemoteSource turns the null channel into InvalidDataException.
                SignedChannel signed = UpdateJson.Read<SignedChannel>(File.ReadAllBytes(path));
                channel.Version = "9.9";
                signed.BodyBase64 = Convert.ToBase64String(UpdateJson.Write(channel));
                File.WriteAllBytes(path, UpdateJson.Write(signed));
                await Assert.ThrowsAsync<InvalidDataException>(() => site.Remote.GetChannelAsync());

                // The altered channel is now properly signed, but with a key the launcher does not
                // hold, and it must still be refused.
                File.WriteAllBytes(path, UpdateServer.Sign(channel, OtherKey));
                await Assert.ThrowsAsync<InvalidDataException>(() => site.Remote.GetChannelAsync());
            }
        }

        [Fact]
        public async Task ManifestOrChunkNotMatchingItsSizeOrHashIsRefused()
        {
            using (StandInSite site = new StandInSite())
            {
                ChannelInfo channel = await site.Remote.GetChannelAsync();
                UpdateManifest manifest = await site.Remote.GetManifestAsync(channel);
                // An unpacked chunk is stored as its plain data, so the damage below reaches the
                // size and hash checks directly rather than the inflater.
                ChunkRef chunk = manifest.Files.SelectMany(file => file.Chunks).First(c => !c.Packed);
                string manifestPath = Path.Combine(site.SitePath, channel.Manifest.Path);
                string chunkPath = Path.Combine(site.SitePath, UpdatePaths.Chunk(chunk));
                byte[] manifestBytes = File.ReadAllBytes(manifestPath);
                byte[] chunkBytes = File.ReadAllBytes(chunkPath);

                // Two kinds of damage. Appending one byte (32) fails the size check: a 1000-byte
                // file becomes 1001. Flipping the low bit of the first byte keeps the size, so
                // only the SHA-256 check can catch it.
                foreach (Func<byte[], byte[]> damage in new Func<byte[], byte[]>[]
                {
                    bytes => bytes.Concat(new byte[] { 32 }).ToArray(),
                    bytes => bytes.Select((b, i) => i == 0 ? (byte)(b ^ 1) : b).ToArray()
                })
                {
                    // Each round damages fresh copies of the original bytes, so the second damage
                    // does not build on the first.
                    File.WriteAllBytes(manifestPath, damage(manifestBytes));
                    await Assert.ThrowsAsync<InvalidDataException>(() => site.Remote.GetManifestAsync(channel));
                    File.WriteAllBytes(chunkPath, damage(chunkBytes));
                    await Assert.ThrowsAsync<InvalidDataException>(() => site.Remote.GetChunkAsync(chunk, CancellationToken.None));
                }
            }
        }

        [Fact]
        public async Task PackedChunkComesBackUnpacked()
        {
            using (StandInSite site = new StandInSite())
            {
                UpdateManifest manifest = await site.Remote.GetManifestAsync(await site.Remote.GetChannelAsync());
                FileEntry levels = manifest.Files.Single(file => file.Path == "data/levels.txt");
                // levels.txt holds 0 to 19999, one number per line, which deflating shrinks, so
                // publishing stores its chunk packed. The whole file fits in that one chunk, so
                // the unpacked result must equal the file.
                Assert.True(levels.Chunks[0].Packed);

                byte[] data = await site.Remote.GetChunkAsync(levels.Chunks[0], CancellationToken.None);
                Assert.Equal(File.ReadAllBytes(Path.Combine(site.ContentPath, "data", "levels.txt")), data);
            }
        }
    }
}
