/*
 * Runs one update of an install root. It first brings the launcher itself up to the channel's
 * build, replacing the running exe and restarting it when they differ. Otherwise it claims the
 * root, and when the installed manifest is not the channel's (or a repair was asked for) it
 * fetches the missing chunks, writes the new version into a fresh folder under game\, checks every
 * file, records the new state and removes older versions and the chunk cache.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using HunterAcademy.Update;

namespace HunterAcademy.Update.Launcher
{
    internal enum UpdateOutcome
    {
        UpToDate,
        Updated,
        // The new launcher has been started and this one should close.
        Restarting
    }

    internal sealed class UpdateSession
    {
        readonly LocalInstall _install;
        readonly RemoteSource _remote;
        readonly IProgress<UpdateProgress> _progress;
        readonly string _relaunchArgs;

        public UpdateSession(LocalInstall install, RemoteSource remote, IProgress<UpdateProgress> progress,
            string relaunchArgs)
        {
            _install = install;
            _remote = remote;
            _progress = progress;
            _relaunchArgs = relaunchArgs;
        }

        public async Task<UpdateOutcome> RunAsync(bool repair)
        {
            _progress.Report(new UpdateProgress("正在检查更新"));
            ChannelInfo channel = await _remote.GetChannelAsync();
            if (await UpdateLauncherAsync(channel)) return UpdateOutcome.Restarting;

            _install.EnsureOwned();
            InstalledState state = _install.Load();
            // The stored hash is that of the manifest bytes as downloaded, which is what the
            // channel names.
            if (!repair && state != null && state.ManifestHash == channel.Manifest.Sha256)
            {
                return UpdateOutcome.UpToDate;
            }

            UpdateManifest manifest = await _remote.GetManifestAsync(channel);
            ChunkProvider provider = new ChunkProvider(_install, _remote, new LocalChunkIndex(_install, state));
            await provider.PrefetchAsync(manifest.Files.SelectMany(file => file.Chunks), _progress);

            // A new folder each time, so the running version stays whole until the state points
            // away from it.
            string folder = Guid.NewGuid().ToString("N");
            string versionDir = _install.VersionDir(folder);
            int done = 0;
            foreach (FileEntry file in manifest.Files)
            {
                string path = LocalInstall.Native(versionDir, file.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                using (FileStream stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write))
                {
                    foreach (ChunkRef chunk in file.Chunks)
                    {
                        byte[] data = await provider.GetAsync(chunk);
                        stream.Write(data, 0, data.Length);
                    }
                }
                if (UpdateHash.Sha256File(path) != file.Sha256)
                {
                    throw new InvalidDataException("文件校验失败：" + file.Path);
                }
                _progress.Report(new UpdateProgress("正在安装游戏文件", ++done, manifest.Files.Count));
            }

            _install.Save(new InstalledState { Folder = folder, ManifestHash = channel.Manifest.Sha256, Manifest = manifest });
            _install.CleanVersions(folder);
            LocalInstall.TryDeleteDir(_install.CacheDir);
            return UpdateOutcome.Updated;
        }

        /// <summary>
        /// Writes the channel's launcher beside the running exe, moves the running one aside and
        /// the new one in, and starts it with the same arguments. The exe moved aside by an
        /// earlier run is removed first. Returns false when the running launcher is current.
        /// </summary>
        async Task<bool> UpdateLauncherAsync(ChannelInfo channel)
        {
            string exe = Application.ExecutablePath;
            string old = exe + ".old";
            if (File.Exists(old)) FileRetry.Delete(old);
            if (UpdateHash.Sha256File(exe) == channel.Launcher.Sha256) return false;

            byte[] launcher = await _remote.GetLauncherAsync(channel);
            FileRetry.WriteAllBytes(exe + ".new", launcher);
            FileRetry.Move(exe, old);
            FileRetry.Move(exe + ".new", exe);
            Process.Start(exe, _relaunchArgs);
            return true;
        }
    }
}
