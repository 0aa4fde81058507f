/*
 * Maps one install root to three locations: the per-version content under game\, the state folder
 * .update, and the chunk cache inside it. An empty marker file in the state folder claims the
 * root. EnsureOwned sets or checks that claim, and Load returns nothing without it. Load and Save
 * persist InstalledState as installed.json. Load treats any malformed, mismatched or unreadable
 * state as no install at all. Each version lives in game\ under a 32-hex-digit GUID folder, and
 * CleanVersions removes every such folder except the kept one and any whose executable is locked.
 */
using System;
using System.IO;
using System.Linq;

namespace HunterAcademy.Update.Launcher
{
    internal sealed class LocalInstall
    {
        public readonly string Root;
        public readonly string GameDir;
        public readonly string StateDir;

        /// <summary>
        /// Only builds paths; nothing on disk is touched or created here.
        /// </summary>
        public LocalInstall(string root)
        {
            Root = root;
            GameDir = Path.Combine(root, "game");
            StateDir = Path.Combine(root, ".update");
        }

        /// <summary>
        /// CacheDir sits inside StateDir, so anything that deletes or replaces StateDir takes the
        /// cache with it.
        /// </summary>
        public string CacheDir { get { return Path.Combine(StateDir, "chunks"); } }
        private string StatePath { get { return Path.Combine(StateDir, "installed.json"); } }
        private string MarkerPath { get { return Path.Combine(StateDir, "hunter-academy"); } }
        /// <summary>
        /// Checks only that the marker exists, not what it is; EnsureOwned adds the reparse-point
        /// check.
        /// </summary>
        public bool IsOwned { get { return File.Exists(MarkerPath); } }

        // Claims the target only if these launcher-owned folders are absent or
        // already ours. A neighboring game's possibly large data folder thus
        // cannot be scanned, repaired, displaced, or deleted by mistake.
        public void EnsureOwned()
        {
            // CacheDir is checked on its own because it could be a link even when StateDir itself
            // is an ordinary folder.
            foreach (string path in new string[] { GameDir, StateDir, CacheDir })
            {
                if (File.Exists(path))
                {
                    throw new IOException("安装目录中存在同名文件：" + path);
                }
                // For a directory, File.GetAttributes reports ReparsePoint on junctions and
                // symbolic links alike.
                if (Directory.Exists(path) && File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint))
                {
                    throw new IOException("安装子目录不能是联接或符号链接：" + path);
                }
            }

            // An existing marker means the root was claimed before, so the emptiness check below
            // is skipped and existing content is accepted.
            if (File.Exists(MarkerPath))
            {
                if (File.GetAttributes(MarkerPath).HasFlag(FileAttributes.ReparsePoint))
                {
                    throw new IOException("安装标记不能是符号链接：" + MarkerPath);
                }
                return;
            }

            // Any entry counts, including an empty subfolder, so an unmarked root must have no
            // content in either folder.
            if (HasEntries(GameDir) || HasEntries(StateDir))
            {
                throw new IOException("该位置已有 game 或 .update 内容，请选择新的安装目录");
            }
            Directory.CreateDirectory(StateDir);
            // The marker is empty; the using block only closes the handle File.Create returns.
            using (File.Create(MarkerPath)) { }
        }

        private static bool HasEntries(string path)
        {
            return Directory.Exists(path) && Directory.EnumerateFileSystemEntries(path).Any();
        }

        /// <summary>
        /// Manifest paths use forward slashes, e.g. dir plus "bin/x.dll" gives dir\bin\x.dll on
        /// Windows.
        /// </summary>
        public static string Native(string dir, string rel)
        {
            return Path.Combine(dir, rel.Replace('/', Path.DirectorySeparatorChar));
        }

        public string VersionDir(string folder) { return Path.Combine(GameDir, folder); }
        public string GamePath(InstalledState state, string rel)
        {
            return Native(VersionDir(state.Folder), rel);
        }
        public string CachePath(string hash) { return Path.Combine(CacheDir, hash); }

        /// <summary>
        /// Returns null, not an exception, when the root is unclaimed, the file is missing, or the
        /// state fails any check. Exception types outside the four filtered below still propagate.
        /// </summary>
        public InstalledState Load()
        {
            try
            {
                if (!IsOwned || !File.Exists(StatePath))
                {
                    return null;
                }
                InstalledState state = UpdateJson.Read<InstalledState>(File.ReadAllBytes(StatePath));
                Guid folder;
                // Format "N" accepts only 32 hex digits without hyphens, so Folder is always a
                // single plain name under game\.
                if (state == null || state.Manifest == null
                    || !Guid.TryParseExact(state.Folder, "N", out folder)
                    || !UpdateFeed.ValidHash(state.ManifestHash))
                {
                    return null;
                }
                // Exceptions of the caught types thrown while validating also turn into a null
                // result.
                UpdateFeed.ValidateManifest(state.Manifest, state.Version);
                byte[] manifestBytes = UpdateJson.Write(state.Manifest);
                // The hash is taken over the manifest as UpdateJson.Write serializes it now, so it
                // matches only if that serialization reproduces the bytes the stored hash was made
                // from.
                return UpdateHash.Sha256(manifestBytes) == state.ManifestHash ? state : null;
            }
            catch (Exception ex)
            {
                if (ex is System.Runtime.Serialization.SerializationException
                    || ex is InvalidDataException || ex is IOException || ex is UnauthorizedAccessException)
                {
                    return null;
                }
                throw;
            }
        }

        /// <summary>
        /// Writes a temporary file, flushes it through to disk, and then puts it in place. An
        /// interruption therefore leaves either the previous installed.json or a stray .tmp, never
        /// a half-written state file. StateDir must already exist.
        /// </summary>
        public void Save(InstalledState state)
        {
            string temp = StatePath + ".tmp";
            using (FileStream stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                byte[] bytes = UpdateJson.Write(state);
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush(true);
            }
            // The branch depends on whether installed.json already exists: an existing file is
            // replaced, and a missing one is created by a move.
            if (File.Exists(StatePath))
            {
                FileRetry.Replace(temp, StatePath);
            }
            else
            {
                FileRetry.Move(temp, StatePath);
            }
        }

        // The running game keeps its executable open without sharing, so a
        // denied exclusive open is how a new update learns about a live old one.
        public bool IsGameRunning(string folder)
        {
            string exe = Native(VersionDir(folder), UpdateFeed.GameExecutable);
            // A missing executable counts as not running, so a folder without it can be cleaned.
            if (!File.Exists(exe))
            {
                return false;
            }
            try
            {
                // Any IO or access failure on this open is reported as running, so a read-only or
                // permission-denied executable also keeps its folder.
                using (File.Open(exe, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
                return false;
            }
            catch (IOException)
            {
                return true;
            }
            catch (UnauthorizedAccessException)
            {
                return true;
            }
        }

        /// <summary>
        /// Skips the kept folder, any name that is not an "N"-format GUID (such as a hand-made
        /// game\mods), and any folder whose executable is locked. It deletes everything else
        /// recursively.
        /// </summary>
        public void CleanVersions(string keep)
        {
            if (!Directory.Exists(GameDir))
            {
                return;
            }
            foreach (string dir in Directory.EnumerateDirectories(GameDir))
            {
                string folder = Path.GetFileName(dir);
                Guid value;
                if (folder == keep || !Guid.TryParseExact(folder, "N", out value)
                    || IsGameRunning(folder))
                {
                    continue;
                }
                TryDeleteDir(dir);
            }
        }

        /// <summary>
        /// Deletion failures are swallowed, so a partly removed folder can stay behind until a
        /// later call succeeds.
        /// </summary>
        public static void TryDeleteDir(string dir)
        {
            try
            {
                if (Directory.Exists(dir))
                {
                    Directory.Delete(dir, true);
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

    }
}
