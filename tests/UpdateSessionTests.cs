/*
 * Install, up to date, update, repair and the ownership check, each run through UpdateSession and
 * RemoteSource against the stand-in update server.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using HunterAcademy.Update.Launcher;
using Xunit;

namespace HunterAcademy.Update.Tests
{
    public class UpdateSessionTests
    {
        /// <summary>
        /// The Progress instance's reports are never read, and an empty string goes in as the last
        /// constructor argument; repair is passed straight to RunAsync.
        /// </summary>
        static Task<UpdateOutcome> Run(StandInSite site, LocalInstall install, bool repair = false)
        {
            return new UpdateSession(install, site.Remote, new Progress<UpdateProgress>(), "").RunAsync(repair);
        }

        /// <summary>
        /// Every file under site.ContentPath is compared byte for byte with the file at the same
        /// relative path in the installed version. The +1 drops the separator after the root, so
        /// "&lt;ContentPath&gt;/data/news.txt" becomes "data/news.txt".
        /// </summary>
        static void AssertInstalled(StandInSite site, LocalInstall install, string version)
        {
            InstalledState state = install.Load();
            Assert.Equal(version, state.Version);
            foreach (string file in Directory.GetFiles(site.ContentPath, "*", SearchOption.AllDirectories))
            {
                string path = file.Substring(site.ContentPath.Length + 1);
                Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(install.GamePath(state, path)));
            }
        }

        [Fact]
        public async Task FirstInstallWritesTheContentAndASecondRunIsUpToDate()
        {
            using (StandInSite site = new StandInSite())
            {
                LocalInstall install = new LocalInstall(Path.Combine(site.Dir, "install"));
                Assert.Equal(UpdateOutcome.Updated, await Run(site, install));
                AssertInstalled(site, install, "1.0");
                // A finished install is expected to leave no cache directory behind.
                Assert.False(Directory.Exists(install.CacheDir));

                // The request count is recorded first, so the second run can be shown to fetch
                // stable.json and nothing else once the version matches.
                int served = site.Server.Served.Count;
                Assert.Equal(UpdateOutcome.UpToDate, await Run(site, install));
                Assert.Equal(new[] { "stable.json" }, site.Server.Served.Skip(served));
            }
        }

        [Fact]
        public async Task NewVersionReplacesTheOldFolderAndFetchesOnlyChangedChunks()
        {
            using (StandInSite site = new StandInSite())
            {
                LocalInstall install = new LocalInstall(Path.Combine(site.Dir, "install"));
                await Run(site, install);
                // The 1.0 folder path is captured before 1.1 is published, so the test can check
                // that the update deletes it.
                string oldFolder = install.VersionDir(install.Load().Folder);
                site.Write("data/news.txt", Encoding.UTF8.GetBytes("新活动"));
                site.Publish("1.1");

                // Only data/news.txt changed between 1.0 and 1.1, so exactly one new chunk should
                // be downloaded.
                int chunks = site.ChunksServed;
                Assert.Equal(UpdateOutcome.Updated, await Run(site, install));
                AssertInstalled(site, install, "1.1");
                Assert.False(Directory.Exists(oldFolder));
                Assert.Equal(1, site.ChunksServed - chunks);
            }
        }

        [Fact]
        public async Task RepairRestoresADamagedFile()
        {
            using (StandInSite site = new StandInSite())
            {
                LocalInstall install = new LocalInstall(Path.Combine(site.Dir, "install"));
                await Run(site, install);
                string damaged = install.GamePath(install.Load(), "data/textures.pak");
                using (FileStream stream = File.OpenWrite(damaged))
                {
                    // A single byte is written at offset 4500000, which changes the file's
                    // content; the repair run must then put back the exact bytes of 1.0.
                    stream.Position = 4500000;
                    stream.WriteByte(1);
                }

                Assert.Equal(UpdateOutcome.Updated, await Run(site, install, repair: true));
                AssertInstalled(site, install, "1.0");
            }
        }

        [Fact]
        public async Task AForeignNonEmptyFolderIsRefused()
        {
            using (StandInSite site = new StandInSite())
            {
                LocalInstall install = new LocalInstall(Path.Combine(site.Dir, "install"));
                // A non-empty game folder with a file the installer did not write must make the
                // run throw the expected IOException message. No state directory may be created.
                Directory.CreateDirectory(install.GameDir);
                File.WriteAllText(Path.Combine(install.GameDir, "save.dat"), "x");

                IOException error = await Assert.ThrowsAsync<IOException>(() => Run(site, install));
                Assert.Contains("请选择新的安装目录", error.Message);
                Assert.False(Directory.Exists(install.StateDir));
            }
        }
    }
}
