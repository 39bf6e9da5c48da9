using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace GITs.Tests
{
    public class GitServiceTests : IDisposable
    {
        private readonly TempRepos _repos = new TempRepos();
        private readonly TextBox _log;

        public GitServiceTests()
        {
            // Without a message loop here, a WinForms context would hold the awaits forever.
            WindowsFormsSynchronizationContext.AutoInstall = false;
            // This must come after the line above, because creating a control is what installs the
            // Windows Forms context.
            _log = new TextBox();
        }

        /// <summary>
        /// Like the form, the test creates a new service per call over the same repository and log.
        /// </summary>
        private GitService Service() => new GitService(_repos.Work, "Tester", "tester@example.com", _log);

        public void Dispose()
        {
            _log.Dispose();
            _repos.Dispose();
        }

        [Fact]
        public void CommitAndPushSendsAllChangesToRemote()
        {
            File.WriteAllText(Path.Combine(_repos.Work, "b.txt"), "new");

            Assert.True(Service().CommitAndPush("add b"));
            Assert.Equal("add b|Tester|tester@example.com", TempRepos.Git(_repos.Remote, "log -1 --format=%s|%an|%ae"));
            // Empty porcelain output means every change, including untracked files, was committed.
            Assert.Equal("", TempRepos.Git(_repos.Work, "status --porcelain"));
            Assert.Contains("Успешно отправлено на сервер", _log.Text);
        }

        [Fact]
        public void CommitAndPushReturnsFalseWithoutChangesOrRemote()
        {
            Assert.False(Service().CommitAndPush("nothing"));
            Assert.Contains("Нет изменений для коммита", _log.Text);

            File.WriteAllText(Path.Combine(_repos.Work, "b.txt"), "new");
            Assert.False(Service().CommitAndPush("add b", "upstream"));
            Assert.Contains("Удаленный репозиторий 'upstream' не найден", _log.Text);
        }

        [Fact]
        public async Task CheckForUpdatesPullsNewCommitsOnce()
        {
            // Work sits on feature with its own upstream, while the new commit lands only on
            // remote main. HEAD is still expected to reach that commit.
            TempRepos.Git(_repos.Work, "checkout -q -b feature");
            TempRepos.Git(_repos.Work, "push -q -u origin feature");
            string oldHash = TempRepos.Git(_repos.Work, "rev-parse HEAD");
            string newHash = _repos.PushFromOtherClone("c.txt", "remote");
            var service = Service();
            UpdateEventArgs update = null;
            service.OnUpdateApplied += (s, e) => update = e;

            Assert.True(await service.CheckForUpdatesAndPullAsync());
            Assert.Equal(newHash, TempRepos.Git(_repos.Work, "rev-parse HEAD"));
            Assert.Equal(oldHash, update.OldCommitHash);
            Assert.Equal(newHash, update.NewCommitHash);

            // The same service checks again, finds nothing new and returns false.
            Assert.False(await service.CheckForUpdatesAndPullAsync());
            Assert.Contains("Локальная версия актуальна", _log.Text);
        }

        [Fact]
        public async Task CheckForUpdatesKeepsLocalChangeAndResetsOnConflict()
        {
            // Remote deletes a.txt while work edits it, which makes the merge conflict.
            _repos.PushFromOtherClone("a.txt", null);
            File.WriteAllText(Path.Combine(_repos.Work, "a.txt"), "mine");

            Assert.False(await Service().CheckForUpdatesAndPullAsync());
            Assert.Contains("Конфликт в файле: a.txt", _log.Text);
            Assert.Contains("Merge отменен из-за конфликтов", _log.Text);
            Assert.Equal("", TempRepos.Git(_repos.Work, "status --porcelain"));
            // The local edit survives as the backup commit, and the conflicted merge is rolled
            // back to a clean tree.
            Assert.Equal("Auto-backup before pull", TempRepos.Git(_repos.Work, "log -1 --format=%s"));
            Assert.Equal("mine", File.ReadAllText(Path.Combine(_repos.Work, "a.txt")));
        }

        [Fact]
        public async Task CheckForUpdatesDoesNotPullWhenBackupFails()
        {
            TempRepos.Commit(_repos.Work, "notes.txt", "base", "notes");
            TempRepos.Commit(_repos.Work, "a.txt", "mine", "mine");
            _repos.PushFromOtherClone("a.txt", "theirs");
            File.WriteAllText(Path.Combine(_repos.Work, "notes.txt"), "edit");
            // A nested repository with a commit cannot be staged, so the backup commit fails.
            TempRepos.Git(_repos.Work, "init -q lib");
            TempRepos.Commit(Path.Combine(_repos.Work, "lib"), "n.txt", "n", "n");

            Assert.False(await Service().CheckForUpdatesAndPullAsync());
            Assert.Contains("Не удалось создать резервный коммит", _log.Text);
            // The edit is still in the working folder, which shows no pull or reset touched it.
            Assert.Equal("edit", File.ReadAllText(Path.Combine(_repos.Work, "notes.txt")));
        }

        [Fact]
        public async Task PeriodicCheckRunsAtOnceAndEndsOnCancel()
        {
            _repos.PushFromOtherClone("c.txt", "remote");
            var service = Service();
            var applied = new TaskCompletionSource<bool>();
            service.OnUpdateApplied += (s, e) => applied.TrySetResult(true);
            using var cancellation = new CancellationTokenSource();

            // With a one-hour interval, the update can only come from the check that runs at once.
            // The 30-second limit keeps the test from hanging.
            var loop = service.StartPeriodicUpdateCheckAsync(TimeSpan.FromHours(1), cancellation.Token);
            Assert.Same(applied.Task, await Task.WhenAny(applied.Task, Task.Delay(30000)));
            cancellation.Cancel();
            // Cancellation surfaces as OperationCanceledException or a subclass, which MainForm
            // catches.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => loop);
        }

        [Fact]
        public void StatusBranchAndLastCommitDescribeTheRepository()
        {
            File.WriteAllText(Path.Combine(_repos.Work, "new.txt"), "x");
            var service = Service();

            service.ShowStatus();
            // Untracked files are listed with the status NewInWorkdir.
            Assert.Contains("NewInWorkdir: new.txt", _log.Text);
            Assert.Equal("main", service.GetCurrentBranch());
            Assert.Equal(TempRepos.Git(_repos.Work, "rev-parse HEAD"), service.GetLastCommitHash());
        }
    }
}
