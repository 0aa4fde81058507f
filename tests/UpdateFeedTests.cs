/*
 * The manifest check's bound on a chunk's stored size.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace HunterAcademy.Update.Tests
{
    public class UpdateFeedTests
    {
        /// <summary>
        /// Builds a one-file manifest for version 1.0: the game executable holds a single chunk
        /// whose hash also serves as the file's Sha256, so the chunk sizes and packed flag are the
        /// only inputs that vary.
        /// </summary>
        static void Validate(int size, int storedSize, bool packed)
        {
            ChunkRef chunk = new ChunkRef { Hash = new string('a', 64), Size = size, StoredSize = storedSize, Packed = packed };
            FileEntry game = new FileEntry { Path = UpdateFeed.GameExecutable, Size = size, Sha256 = chunk.Hash };
            game.Chunks.Add(chunk);
            UpdateFeed.ValidateManifest(new UpdateManifest { Version = "1.0", Files = new List<FileEntry> { game } }, "1.0");
        }

        [Fact]
        public void PackedChunkMayBeSmallerButNotLargerAndUnpackedMustMatch()
        {
            // Content size is 4096: a packed chunk stored in 20 bytes passes, a packed one of 4097
            // is rejected, and an unpacked one of 4095 is rejected because it must equal the
            // content size.
            Validate(4096, 20, true);
            Assert.Throws<InvalidDataException>(() => Validate(4096, 4097, true));
            Assert.Throws<InvalidDataException>(() => Validate(4096, 4095, false));
        }
    }
}
