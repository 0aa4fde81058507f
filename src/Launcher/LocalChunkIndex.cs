/*
 * Indexes every chunk of the installed manifest by hash, recording the file, offset and length
 * where its bytes already sit in the current version folder. Matching content can then be read
 * locally instead of fetched. TryRead reads those bytes back and returns them only if their
 * SHA-256 still equals the hash.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace HunterAcademy.Update.Launcher
{
    internal sealed class LocalChunkIndex
    {
        private readonly Dictionary<string, (string Path, long Offset, int Length)> _map
            = new Dictionary<string, (string Path, long Offset, int Length)>();

        public LocalChunkIndex(LocalInstall install, InstalledState installed)
        {
            // With no install the index stays empty, so Has is always false and TryRead always
            // null.
            if (installed == null) return;
            foreach (FileEntry file in installed.Manifest.Files)
            {
                long offset = 0;
                string path = install.GamePath(installed, file.Path);
                foreach (ChunkRef chunk in file.Chunks)
                {
                    // The first occurrence of a hash wins; later duplicates point to identical
                    // bytes.
                    if (!_map.ContainsKey(chunk.Hash))
                    {
                        _map[chunk.Hash] = (path, offset, chunk.Size);
                    }
                    // Offsets are running sums: chunks of 4096, 4096 and 1000 bytes start at 0,
                    // 4096 and 8192.
                    offset += chunk.Size;
                }
            }
        }

        public bool Has(string hash) { return _map.ContainsKey(hash); }

        public byte[] TryRead(string hash)
        {
            (string Path, long Offset, int Length) where;
            if (!_map.TryGetValue(hash, out where))
            {
                return null;
            }
            try
            {
                using (FileStream stream = File.OpenRead(where.Path))
                {
                    // A file shorter than the recorded range returns null rather than a partial
                    // chunk.
                    if (stream.Length < where.Offset + where.Length) return null;
                    stream.Position = where.Offset;
                    byte[] data = new byte[where.Length];
                    int total = 0;
                    // Read may return fewer bytes than asked, so it loops; a zero read means the
                    // file ended early.
                    while (total < data.Length)
                    {
                        int read = stream.Read(data, total, data.Length - total);
                        if (read == 0) return null;
                        total += read;
                    }
                    // Rehashing catches local files changed since the manifest was saved.
                    return UpdateHash.Sha256(data) == hash ? data : null;
                }
            }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
        }
    }
}
