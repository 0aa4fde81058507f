/*
 * Drives LauncherForm the way its controls do: the path box and the play button, against the
 * stand-in update server. The forms run on one UI thread, which pumps their messages while waiting.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using HunterAcademy.Update.Launcher;
using Xunit;

namespace HunterAcademy.Update.Tests
{
    /// <summary>
    /// Every test builds its own StandInSite with its own temporary folder and port, so the tests
    /// share only the UI thread and its work queue.
    /// </summary>
    public class LauncherFormTests
    {
        // Mono's WinForms delivers posted continuations to the first thread that used it, so
        // every form of this class is opened on one UI thread that lives for the whole run.
        static readonly BlockingCollection<Action> UiWork = new BlockingCollection<Action>();

        /// <summary>
        /// Runs once, before any test in the class, and starts that UI thread. The thread sets a
        /// WinForms synchronization context so that awaits inside a form resume on it, then runs
        /// queued work in order. Nothing ever completes the queue, so the loop waits forever; being
        /// a background thread, it does not keep the test process alive.
        /// </summary>
        static LauncherFormTests()
        {
            Thread thread = new Thread(() =>
            {
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                foreach (Action work in UiWork.GetConsumingEnumerable()) work();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        /// <summary>
        /// Opens the window for a launcher folder under the site's folder, runs body on it on the
        /// UI thread, and rethrows what body threw.
        /// </summary>
        static void WithForm(StandInSite site, Action<LauncherForm> body)
        {
            // The test thread blocks on done until the queued work has run. Any exception from the
            // UI thread is carried back in error, and ExceptionDispatchInfo rethrows it with its
            // original stack trace.
            Exception error = null;
            using (ManualResetEventSlim done = new ManualResetEventSlim())
            {
                UiWork.Add(() =>
                {
                    try
                    {
                        using (LauncherForm form = new LauncherForm(Path.Combine(site.Dir, "launcher"), site.Remote, ""))
                        {
                            form.Show();
                            body(form);
                        }
                    }
                    catch (Exception e) { error = e; }
                    // Reached whether body passed or threw, so Wait never hangs on a failing test.
                    done.Set();
                });
                done.Wait();
            }
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
        }

        static T Control<T>(LauncherForm form, string field)
        {
            // Reads a private field of the form by name through reflection. A misspelt name makes
            // GetField return null, and the call then throws NullReferenceException.
            return (T)typeof(LauncherForm).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        static void WaitUntil(Func<bool> condition)
        {
            DateTime until = DateTime.Now.AddSeconds(30);
            while (!condition())
            {
                Assert.True(DateTime.Now < until, "等待超时");
                // This runs on the UI thread, so it must pump messages itself. Without DoEvents,
                // the continuations the form posts to this thread would never run and the
                // condition would never change until the 30-second limit fails the test.
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Types a folder into the path box and presses the play button.
        /// </summary>
        static void Choose(LauncherForm form, string folder)
        {
            Control<TextBox>(form, "_directory").Text = folder;
            Control<Button>(form, "_play").PerformClick();
        }

        [Fact]
        public void ChosenFolderIsSavedAndReloadedAndARelativeOneIsRefused()
        {
            using (StandInSite site = new StandInSite())
            {
                string chosen = Path.Combine(site.Dir, "chosen");
                WithForm(site, form =>
                {
                    // The default folder is 猎魔学院 under the launcher folder. A relative path such
                    // as "games" is refused with a message and starts no update.
                    Assert.Equal(Path.Combine(site.Dir, "launcher", "猎魔学院"), Control<TextBox>(form, "_directory").Text);
                    Choose(form, "games");
                    Assert.Equal("无法使用该安装目录", Control<Label>(form, "_status").Text);
                    Assert.StartsWith("请输入完整的安装路径", Control<Label>(form, "_detail").Text);

                    Choose(form, chosen + "/");
                    Assert.Equal(chosen, Control<TextBox>(form, "_directory").Text);
                    WaitUntil(() => Control<Label>(form, "_status").Text == "更新完成");
                });
                // A new window on the same launcher folder shows the chosen folder, so the choice
                // was stored, not just kept in the first form.
                WithForm(site, form => Assert.Equal(chosen, Control<TextBox>(form, "_directory").Text));
            }
        }

        [Fact]
        public async Task PlayStartsTheInstalledGameInItsVersionFolder()
        {
            using (StandInSite site = new StandInSite())
            {
                LocalInstall install = new LocalInstall(Path.Combine(site.Dir, "launcher", "猎魔学院"));
                // Installs 1.0 directly through UpdateSession before any window opens, so the form
                // finds the install current. chmod then marks the installed shell-script game
                // executable so that it can be started.
                await new UpdateSession(install, site.Remote, new Progress<UpdateProgress>(), "").RunAsync(false);
                string exe = install.GamePath(install.Load(), UpdateFeed.GameExecutable);
                Process.Start("chmod", "+x \"" + exe + "\"").WaitForExit();

                WithForm(site, form =>
                {
                    WaitUntil(() => Control<Label>(form, "_status").Text == "已是最新版本");
                    Control<Button>(form, "_play").PerformClick();
                    // Pressing play on a current install starts the game and closes the window.
                    Assert.True(form.IsDisposed);
                });
                WaitUntil(() => File.Exists(exe + ".started"));
                Assert.Equal(Path.GetDirectoryName(exe), File.ReadAllText(exe + ".started").Trim());
            }
        }

        [Fact]
        public void FailedUpdateShowsItsErrorAndWritesTheLog()
        {
            using (StandInSite site = new StandInSite())
            {
                // With every chunk deleted, each chunk request gets 404 while the channel and
                // manifest still load, so the update fails during download.
                foreach (string chunk in Directory.GetFiles(Path.Combine(site.SitePath, "chunks"), "*", SearchOption.AllDirectories))
                    File.Delete(chunk);
                string chosen = Path.Combine(site.Dir, "chosen");
                WithForm(site, form =>
                {
                    Choose(form, chosen);
                    WaitUntil(() => Control<Label>(form, "_status").Text.StartsWith("下载失败："));
                    Assert.Contains("404", Control<Label>(form, "_status").Text);
                    Assert.True(Control<LinkLabel>(form, "_log").Visible);
                });
                // The same error also reaches the log file under the chosen install.
                Assert.Contains("404", File.ReadAllText(ErrorReport.LogPath(new LocalInstall(chosen))));
            }
        }
    }
}
