/*
 * Handles the install side. ChunkProvider fills a local cache with chunks, taking each from a
 * hash-verified cache file, then from a local index, then from the remote source. FileRetry wraps
 * the cache writes so that short locks by other programs are retried. ErrorReport turns failures
 * into a log entry and a player-facing message, and uses FileRetry.IsTransient to recognise lock
 * errors. InstallLocation stores the chosen folder in the current user's registry and derives a
 * setting name and a mutex name from its normalized form, so different spellings of one folder
 * share both.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using HunterAcademy.Update;
using Microsoft.Win32;

namespace HunterAcademy.Update.Launcher
{
    // Pulls chunks this machine does not already have into the local cache,
    // using a small pool of workers so that one large file does not hold up
    // the others.
    internal sealed class ChunkProvider
    {
        readonly LocalInstall _install;
        readonly RemoteSource _remote;
        readonly LocalChunkIndex _index;

        public ChunkProvider(LocalInstall install, RemoteSource remote, LocalChunkIndex index)
        {
            _install = install;
            _remote = remote;
            _index = index;
        }

        public async Task PrefetchAsync(IEnumerable<ChunkRef> chunks, IProgress<UpdateProgress> progress)
        {
            // Keeps one entry per hash, then drops chunks already held by the index or present in
            // the cache at the expected length. That cache check looks only at the length, not the
            // hash.
            var needed = chunks.GroupBy(c => c.Hash).Select(g => g.First()).Where(c =>
                !_index.Has(c.Hash) && !CachedLooksValid(c)).ToList();
            if (needed.Count == 0) return;

            Directory.CreateDirectory(_install.CacheDir);
            // Progress is counted in stored bytes, the amount actually transferred.
            long total = needed.Sum(c => (long)c.StoredSize);
            long done = 0;
            progress.Report(new UpdateProgress("正在下载更新", 0, total, true));

            using (var stop = new CancellationTokenSource())
            {
                var pending = new ConcurrentQueue<ChunkRef>(needed);
                // Starts at most four workers, fewer when fewer chunks are needed. With 2 chunks
                // there are 2 workers, and with 10 chunks there are 4 workers sharing one queue.
                var workers = Enumerable.Range(0, Math.Min(4, needed.Count))
                    .Select(async _ =>
                    {
                        try
                        {
                            ChunkRef chunk;
                            // After a failure the other workers finish the chunk they are on, then
                            // stop before taking another.
                            while (!stop.IsCancellationRequested && pending.TryDequeue(out chunk))
                            {
                                await DownloadAsync(chunk, stop.Token);
                                progress.Report(new UpdateProgress(
                                    "正在下载更新", Interlocked.Add(ref done, chunk.StoredSize), total, true));
                            }
                        }
                        catch { stop.Cancel(); throw; }
                    }).ToArray();

                await Task.WhenAll(workers);
            }
        }

        /// <summary>
        /// A cache file is used only if its SHA-256 matches the chunk hash. Otherwise the local
        /// index is tried, and only after that a download, which also refreshes the cache.
        /// </summary>
        public async Task<byte[]> GetAsync(ChunkRef c)
        {
            string path = _install.CachePath(c.Hash);
            if (File.Exists(path))
            {
                byte[] cached = File.ReadAllBytes(path);
                if (UpdateHash.Sha256(cached) == c.Hash) return cached;
            }

            byte[] local = _index.TryRead(c.Hash);
            if (local != null) return local;

            return await DownloadAsync(c);
        }

        bool CachedLooksValid(ChunkRef c)
        {
            var file = new FileInfo(_install.CachePath(c.Hash));
            return file.Exists && file.Length == c.Size;
        }

        async Task<byte[]> DownloadAsync(ChunkRef chunk, CancellationToken cancellation = default(CancellationToken))
        {
            byte[] bytes = await _remote.GetChunkAsync(chunk, cancellation);
            Directory.CreateDirectory(_install.CacheDir);
            string path = _install.CachePath(chunk.Hash);

            // Write under a temp name, then move it into the cache in one step.
            FileRetry.WriteAllBytes(path + ".part", bytes);
            // File.Move fails when the target already exists, so an existing cache entry is
            // overwritten with Replace instead.
            if (File.Exists(path)) FileRetry.Replace(path + ".part", path);
            else FileRetry.Move(path + ".part", path);
            return bytes;
        }
    }

    internal sealed class UpdateProgress
    {
        public readonly string Text;
        public readonly long Done;
        public readonly long Total;
        /// <summary>
        /// Tells the display to show Done and Total as byte counts rather than only the text.
        /// </summary>
        public readonly bool ShowBytes;

        public UpdateProgress(string text, long done = 0, long total = 0, bool showBytes = false)
        {
            Text = text;
            Done = done;
            Total = total;
            ShowBytes = showBytes;
        }
    }

    // When an update fails the user needs something to send. Written only for
    // an install the launcher owns.
    internal static class ErrorReport
    {
        // The log is started over once it grows past this size.
        const long MaxLogBytes = 256 * 1024;

        public static string LogPath(LocalInstall install) { return Path.Combine(install.StateDir, "launcher.log"); }

        /// <summary>
        /// Returns the log path, or null when the install is not owned or the log cannot be
        /// written. An I/O or access failure never masks the exception being reported.
        /// </summary>
        public static string Write(LocalInstall install, Exception ex)
        {
            if (!install.IsOwned) return null;
            string path = LogPath(install);
            try
            {
                Directory.CreateDirectory(install.StateDir);
                // Deleting the file here means the append below starts a new log of a single
                // entry.
                if (File.Exists(path) && new FileInfo(path).Length > MaxLogBytes)
                    File.Delete(path);
                var text = new StringBuilder();
                text.AppendLine("==== " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " ====")
                    .AppendLine("启动器目录：" + install.Root)
                    .AppendLine(ex.ToString())
                    .AppendLine();
                File.AppendAllText(path, text.ToString(), Encoding.UTF8);
                return path;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { return null; }
        }

        // A UnauthorizedAccessException or a sharing violation is what players
        // actually hit, and the CLR message for either ("Access to the path is
        // denied", "being used by another process") tells them nothing actionable.
        public static (string, string) Describe(Exception ex)
        {
            if (ex is UnauthorizedAccessException)
                return ("有文件被拒绝访问", "请选择有写入权限的普通游戏目录");
            if (FileRetry.IsTransient(ex))
                return ("有文件被其他程序占用", "请确认游戏已完全退出，稍后点「修复游戏文件」重试");
            return (ex.Message, null);
        }
    }

    // Another program (an antivirus scan, for one) can hold a file for a short
    // while; backoff rides that out instead of failing the whole update.
    //
    // The whole budget is about five seconds, so the user hears about a lasting
    // hold quickly rather than watch a launcher appear hung.
    internal static class FileRetry
    {
        const int Attempts = 10;
        const int DelayMs = 500;

        public static void Move(string from, string to) { Run(() => File.Move(from, to)); }
        public static void Delete(string path) { Run(() => File.Delete(path)); }
        public static void WriteAllBytes(string path, byte[] bytes) { Run(() => File.WriteAllBytes(path, bytes)); }
        public static void Replace(string from, string to) { Run(() => File.Replace(from, to, null)); }

        /// <summary>
        /// Makes up to 10 attempts with 9 pauses of 500 ms, about 4.5 seconds in total. On the
        /// tenth attempt the filter is false, so that exception propagates. A non-transient error
        /// propagates on the first attempt.
        /// </summary>
        static void Run(Action op)
        {
            for (int attempt = 1; ; attempt++)
            {
                try { op(); return; }
                catch (Exception e) when (attempt < Attempts && IsTransient(e))
                {
                    Thread.Sleep(DelayMs);
                }
            }
            // The final failure is rethrown by the loop's own exception.
        }

        // A missing file is a defect to report, and IOException is otherwise the
        // catch-all for every transient condition -- so file-not-found is excluded
        // by type before looking at the HRESULT.
        public static bool IsTransient(Exception e)
        {
            if (e is UnauthorizedAccessException) return true;
            if (!(e is IOException) || e is FileNotFoundException || e is DirectoryNotFoundException) return false;
            // The low 16 bits of an I/O HRESULT carry the Win32 error code.
            int win32 = e.HResult & 0xffff;
            return win32 == 32 /*sharing violation*/ || win32 == 33 /*lock violation*/;
        }
    }

    internal sealed class InstallLocation
    {
        const string SettingsKey = @"Software\JaldeDor\Launcher";

        readonly string _defaultRoot;
        /// <summary>
        /// The registry value name is a hash of the default root, so launchers with different
        /// default roots keep separate saved folders under one key.
        /// </summary>
        readonly string _setting;

        public InstallLocation(string defaultRoot)
        {
            _defaultRoot = Path.Combine(defaultRoot, "猎魔学院");
            // Normalize throws on a relative defaultRoot, so the constructor requires a full path.
            _setting = DirectoryKey(defaultRoot);
        }

        public string Load()
        {
            // A registry failure (locked hive, missing rights) or a saved path
            // that no longer normalizes falls back to the default rather than
            // crashing.
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(SettingsKey))
                {
                    string saved = key?.GetValue(_setting) as string;
                    // The saved value is normalized again, and an ArgumentException from it is
                    // caught below as a path error.
                    if (!String.IsNullOrEmpty(saved)) return Normalize(saved);
                }
            }
            catch (Exception ex) when (IsPathError(ex)) { }
            return _defaultRoot;
        }

        public void Save(string root)
        {
            // CreateSubKey opens the key or creates it. Registry failures here are not caught and
            // reach the caller.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(SettingsKey))
                key.SetValue(_setting, root);
        }

        public static string Normalize(string path)
        {
            path = path.Trim().Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
            // GetFullPath alone would turn " a\x" or "folder" into something the
            // user never entered, and C: into the process working directory.
            if (path.Length < 3 || !Path.IsPathRooted(path) || (Path.DirectorySeparatorChar == '\\' &&
                !path.StartsWith(@"\\", StringComparison.Ordinal) && (path[1] != ':' || path[2] != '\\')))
            {
                throw new ArgumentException("请输入完整的安装路径，例如 D:\\Games\\猎魔学院");
            }

            string full = Path.GetFullPath(path);
            string root = Path.GetPathRoot(full);
            // The root keeps its trailing backslash ("D:\" stays "D:\", since "D:" alone would
            // mean the current directory on that drive). Any other path loses it.
            return full.Length == root.Length ? full : full.TrimEnd(Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// Covers the exceptions that Normalize, Path and the registry calls can throw for a bad or
        /// inaccessible path, so callers can filter on them.
        /// </summary>
        public static bool IsPathError(Exception ex)
        {
            return ex is ArgumentException || ex is IOException ||
                   ex is UnauthorizedAccessException || ex is NotSupportedException ||
                   ex is SecurityException;
        }

        /// <summary>
        /// Built from the same key as the setting, so every spelling of one folder gets one mutex
        /// name.
        /// </summary>
        public static string MutexName(string root) { return "HunterAcademyInstall_" + DirectoryKey(root); }

        static string DirectoryKey(string root)
        {
            // Upper-casing makes the key case-insensitive, like Windows paths. The first 16 hex
            // digits of the SHA-256 give a 64-bit key.
            return UpdateHash.Sha256(Encoding.UTF8.GetBytes(Normalize(root).ToUpperInvariant()))
                .Substring(0, 16);
        }
    }
}
