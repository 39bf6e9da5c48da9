/*
 * Wraps a LibGit2Sharp repository at a fixed path for two flows: committing and pushing every
 * local change, and fetching then merging remote changes, optionally on a repeating timer. Each
 * call that touches the repository opens its own Repository and disposes it before returning, so
 * no repository handle is held between calls. The only state kept across calls is the remote tip
 * hash of the last successful pull, which lets later checks skip a tip they already merged.
 * Progress and errors go to an optional WinForms text box through LogMessage, which moves onto the
 * UI thread because fetch and merge run on thread-pool tasks. Commit, push, fetch and merge
 * failures are logged and turned into a false result rather than thrown.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LibGit2Sharp;

namespace GITs
{
    public class GitService
    {
        /// <summary>
        /// Working-tree path; every method reopens the repository from it instead of keeping one
        /// open.
        /// </summary>
        private readonly string _repoPath;
        /// <summary>
        /// Name and email used for every signature this class creates: normal commits, backup
        /// commits and merge commits.
        /// </summary>
        private readonly string _userName;
        private readonly string _userEmail;
        /// <summary>
        /// Remote tip hash of the last successful pull, null until one succeeds. Example: local tip
        /// A, remote tip B, and the merge creates commit M; the next check sees M != B, but B
        /// equals this field, so no second pull runs.
        /// </summary>
        private string _lastKnownCommitHash;

        /// <summary>
        /// Only stores its arguments; nothing is opened or checked until a method runs, so a bad
        /// path first shows up as an error on the first call. Passing no text box turns logging off
        /// entirely.
        /// </summary>
        public GitService(string repoPath, string userName, string userEmail,
            System.Windows.Forms.TextBox logTextBox = null)
        {
            _repoPath = repoPath;
            _userName = userName;
            _userEmail = userEmail;
            _logTextBox = logTextBox;
        }

        /// <summary>
        /// Returns true only when a commit was created and the push of refs/heads/branchName
        /// succeeded. No changes, a missing remote, a failed commit or a failed push all give
        /// false. The steps must stay in this order: detect changes, stage everything, commit, then
        /// push.
        /// </summary>
        public bool CommitAndPush(string commitMessage, string remoteName = "origin", string branchName = "main")
        {
            try
            {
                using var repo = new Repository(_repoPath);

                // Проверяем, есть ли изменения для коммита
                if (!HasChangesToCommit(repo))
                {
                    LogMessage("Нет изменений для коммита");
                    // Returning here means a clean tree creates no commit and pushes nothing, even
                    // if earlier local commits were never pushed.
                    return false;
                }

                // Добавляем все изменения в staging area
                StageAllChanges(repo);

                // Создаем коммит
                var commit = CreateCommit(repo, commitMessage);
                LogMessage($"Создан коммит: {commit.Sha}");

                // Отправляем изменения на удаленный сервер
                return PushToRemote(repo, remoteName, branchName);
            }
            catch (Exception ex)
            {
                // Catches anything from the steps above, including the ArgumentException for an
                // unknown remote and the InvalidOperationException from CreateCommit.
                LogMessage($"Ошибка: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Counts the tree as changed if any listed status group has an entry. Ignored files are
        /// not checked, so a tree with only ignored files reports false. RenamedInIndex and Missing
        /// affect the result but are left out of the logged counts.
        /// </summary>
        private bool HasChangesToCommit(Repository repo)
        {
            var status = repo.RetrieveStatus(new StatusOptions());

            var hasChanges = status.Added.Any() ||
                            status.Modified.Any() ||
                            status.Removed.Any() ||
                            status.RenamedInIndex.Any() ||
                            status.RenamedInWorkDir.Any() ||
                            status.Staged.Any() ||
                            status.Missing.Any() ||
                            status.Untracked.Any();

            LogMessage($"Изменения detected: {hasChanges}");
            LogMessage($"Added: {status.Added.Count()}");
            LogMessage($"Modified: {status.Modified.Count()}");
            LogMessage($"Removed: {status.Removed.Count()}");
            LogMessage($"Staged: {status.Staged.Count()}");
            LogMessage($"Untracked: {status.Untracked.Count()}");

            return hasChanges;
        }
        /// <summary>
        /// Stages with the pathspec "*", which covers every path in the working directory, so
        /// untracked files are added too; only paths excluded by the repository's ignore rules are
        /// skipped.
        /// </summary>
        private void StageAllChanges(Repository repo)
        {
            // Стейджим все изменения
            Commands.Stage(repo, "*");
            LogMessage("Все изменения добавлены в staging area");
        }

        private LibGit2Sharp.Commit CreateCommit(Repository repo, string message)
        {
            // The same signature serves as author and committer, timestamped with the local time
            // and offset.
            var author = new Signature(_userName, _userEmail, DateTimeOffset.Now);
            var commit = repo.Commit(message, author, author);

            // A null result is turned into an exception so that CommitAndPush's catch logs it and
            // returns false.
            if (commit == null)
            {
                throw new InvalidOperationException("Не удалось создать коммит. Возможно нет изменений для коммита.");
            }

            return commit;
        }

        /// <summary>
        /// An unknown remote throws rather than returning false, and the caller's catch handles it.
        /// Push failures raised as LibGit2SharpException are caught here and give false.
        /// </summary>
        private bool PushToRemote(Repository repo, string remoteName, string branchName)
        {
            var remote = repo.Network.Remotes[remoteName];
            if (remote == null)
            {
                throw new ArgumentException($"Удаленный репозиторий '{remoteName}' не найден");
            }
            // These callbacks only log. Returning true lets the push continue, while returning
            // false would cancel it. They may run off the UI thread, which LogMessage handles.
            var options = new PushOptions
            {
                CredentialsProvider = (url, usernameFromUrl, types) => GetCredentials(url, usernameFromUrl),
                OnPackBuilderProgress = (stage, current, total) =>
                {
                    LogMessage($"Pack progress: {stage} - {current}/{total}");
                    return true;
                },
                OnPushStatusError = error =>
                {
                    LogMessage($"Push error: {error.Message}");
                },
                OnPushTransferProgress = (current, total, bytes) =>
                {
                    LogMessage($"Transfer: {current}/{total} objects, {bytes} bytes");
                    return true;
                }
            };
            try
            {
                // Push изменения указанной ветки
                var refspec = $"refs/heads/{branchName}";
                // The refspec names only a source, so the local branch refs/heads/branchName is
                // pushed to the ref of the same name on the remote. Other local branches are not
                // pushed.
                repo.Network.Push(remote, refspec, options);

                LogMessage("Успешно отправлено на сервер");
                return true;
            }
            catch (LibGit2SharpException ex)
            {
                LogMessage($"Ошибка при отправке: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Ignores the URL and the username taken from it, and builds the same username/password
        /// pair for every request. Both push and fetch get their credentials here.
        /// </summary>
        private Credentials GetCredentials(string url, string usernameFromUrl)
        {
            return new UsernamePasswordCredentials
            {
                Username = "token",
                Password = "your_personal_access_token_here"
            };
        }


        // Дополнительный метод для получения информации о текущей ветке
        public string GetCurrentBranch()
        {
            using var repo = new Repository(_repoPath);
            // FriendlyName is the short branch name, for example main rather than refs/heads/main.
            return repo.Head.FriendlyName;
        }

        // Метод для получения информации о последнем коммите
        public string GetLastCommitHash()
        {
            using var repo = new Repository(_repoPath);
            return repo.Head.Tip.Sha;
        }

        // Метод для вывода статуса репозитория (аналог git status)
        public void ShowStatus()
        {
            using var repo = new Repository(_repoPath);
            var status = repo.RetrieveStatus();
            LogMessage("Статус репозитория:");
            foreach (var entry in status)
            {
                // State is a flags value, so one path can print as several states joined by
                // commas, such as modified in both the index and the working directory.
                LogMessage($"{entry.State}: {entry.FilePath}");
            }
        }

        /// <summary>
        /// Returns true only when a pull ran and succeeded. An unknown remote, a remote branch that
        /// cannot be read, an up-to-date HEAD, an already-applied remote tip, a failed merge and
        /// any exception all give false. Fetch comes first so that the remote-tracking branch
        /// reflects the server before its tip is compared with HEAD.
        /// </summary>
        public async Task<bool> CheckForUpdatesAndPullAsync(string remoteName = "origin", string branchName = "main")
        {
            try
            {
                using var repo = new Repository(_repoPath);

                LogMessage("🔍 Проверка обновлений на GitHub...");

                // 1. Fetch latest changes from remote
                var remote = repo.Network.Remotes[remoteName];
                if (remote == null)
                {
                    LogMessage($"❌ Удаленный репозиторий '{remoteName}' не найден");
                    return false;
                }

                // Fetch errors are logged inside and not rethrown, so the comparison below then
                // runs against whatever remote-tracking ref was already stored.
                await FetchLatestChangesAsync(repo, remote);

                // 2. Получаем информацию о коммитах
                var remoteCommitHash = GetRemoteHeadCommitHash(repo, $"{remoteName}/{branchName}");
                // Opens a second Repository on the same path. The result is null when HEAD has no
                // commit yet, and the ?. guards in the log lines handle that.
                var localCommitHash = GetLocalHeadCommitHash();

                 LogMessage($"📋 Локальный коммит:  {localCommitHash?.Substring(0, 8)}");
                LogMessage($"🌐 Удаленный коммит: {remoteCommitHash?.Substring(0, 8)}");

                if (string.IsNullOrEmpty(remoteCommitHash))
                {
                    LogMessage("❌ Не удалось получить информацию об удаленном коммите");
                    return false;
                }

                // 3. Сравниваем коммиты
                if (remoteCommitHash == localCommitHash)
                {
                    LogMessage("✅ Локальная версия актуальна");
                    return false;
                }

                // 4. Сравниваем с последним известным коммитом
                if (remoteCommitHash == _lastKnownCommitHash)
                {
                    // Reached when the last pull merged this same remote tip but HEAD has since
                    // moved past it, as with a merge commit, so the pull is not repeated.
                    LogMessage("ℹ️ Новые коммиты уже были применены ранее");
                    return false;
                }

                LogMessage("🔄 Обнаружены новые коммиты! Начинаем обновление...");

                // 5. Выполняем pull
                var success = await PullUpdatesAsync(repo, remote, branchName);

                if (success)
                {
                    // Recorded only after a successful pull, so a failed or conflicted merge is
                    // retried on the next check.
                    _lastKnownCommitHash = remoteCommitHash;
                    LogMessage("🎉 Обновление успешно завершено!");

                    // 6. Уведомляем о обновлении
                    OnUpdateApplied?.Invoke(this, new UpdateEventArgs
                    {
                        OldCommitHash = localCommitHash,
                        NewCommitHash = remoteCommitHash,
                        UpdateTime = DateTime.Now
                    });
                }

                return success;
            }
            catch (Exception ex)
            {
                LogMessage($"❌ Ошибка при проверке обновлений: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Runs the blocking fetch on a thread-pool task. An empty refspec list makes the fetch use
        /// the remote's configured refspecs. Prune deletes remote-tracking refs whose branch no
        /// longer exists on the server.
        /// </summary>
        private async Task FetchLatestChangesAsync(Repository repo, Remote remote)
        {
            await Task.Run(() =>
            {
                // Настройки для fetch
                var fetchOptions = new FetchOptions
                {
                    CredentialsProvider = (url, usernameFromUrl, types) =>
                        GetCredentials(url, usernameFromUrl),
                    Prune = true, // Удаляем устаревшие ссылки
                    TagFetchMode = TagFetchMode.Auto
                };

                // Fetch все ветки
                try
                {
                    Commands.Fetch(repo, remote.Name, Array.Empty<string>(), // Пустой массив для всех refspecs
                                 fetchOptions, "Fetch updates");
                    LogMessage("📥 Fetch завершен успешно");
                }
                catch (Exception ex)
                {
                    LogMessage($"❌ Ошибка при выполнении fetch: {ex.Message}");
                }
            });
        }
        /// <summary>
        /// Returns false when a dirty tree cannot be backed up, when the merge has conflicts, or on
        /// any exception. Every other merge status counts as success.
        /// </summary>
        private async Task<bool> PullUpdatesAsync(Repository repo, Remote remote, string branchName)
        {
            return await Task.Run(() =>
            {
                try
                {
                    // 1. Проверяем нет ли локальных изменений
                    var status = repo.RetrieveStatus();
                    if (status.IsDirty)
                    {
                        LogMessage("💾 Сохраняем текущие изменения...");
                        // The backup commit matters because conflict handling does a hard reset;
                        // uncommitted edits would be lost, but committed ones stay in history. If
                        // the backup fails, the pull does not run.
                        if (!CreateBackupCommit(repo, "Auto-backup before pull"))
                            return false;
                    }

                    // 2. Настройки для pull
                    var mergeOptions = new MergeOptions
                    {
                        FastForwardStrategy = FastForwardStrategy.Default,
                        CommitOnSuccess = true,
                        FailOnConflict = false
                    };

                    // 3. Выполняем pull
                    var merger = new Signature(_userName, _userEmail, DateTimeOffset.Now);
                    // Merges the remote-tracking branch fetched and compared above,
                    // remoteName/branchName, into the currently checked-out branch.
                    var result = repo.Merge(repo.Branches[$"{remote.Name}/{branchName}"], merger, mergeOptions);

                    // 4. Обрабатываем результат
                    if (result.Status == MergeStatus.Conflicts)
                    {
                        // FailOnConflict is false, so a conflicting merge leaves its conflicts in
                        // the index and reports Conflicts here instead of throwing.
                        // HandleMergeConflicts then throws that merge away.
                        LogMessage("⚠️ Обнаружены конфликты при слиянии");
                        HandleMergeConflicts(repo);
                        return false;
                    }
                    else if (result.Status == MergeStatus.UpToDate)
                    {
                        LogMessage("✅ Уже актуально");
                        return true;
                    }
                    else if (result.Status == MergeStatus.FastForward)
                    {
                        LogMessage("⚡ Выполнено быстрое перемещение");
                        return true;
                    }
                    else
                    {
                        // Any other status, such as NonFastForward, means a merge commit was made,
                        // because CommitOnSuccess is true. That commit is signed with the
                        // configured user.
                        LogMessage($"✅ Merge завершен: {result.Status}");
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    LogMessage($"❌ Ошибка при выполнении pull: {ex.Message}");
                    return false;
                }
            });
        }

        /// <summary>
        /// Stages every path and commits it on the current branch. Because staging with "*" also
        /// adds untracked files, they are kept in history as well. Any exception gives false, which
        /// stops the pull.
        /// </summary>
        private bool CreateBackupCommit(Repository repo, string message)
        {
            try
            {
                Commands.Stage(repo, "*");
                var author = new Signature(_userName, _userEmail, DateTimeOffset.Now);
                repo.Commit(message, author, author);
                LogMessage("📦 Создан резервный коммит");
                return true;
            }
            catch (Exception ex)
            {
                LogMessage($"⚠️ Не удалось создать резервный коммит: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Logs each conflicted path, then hard-resets to HEAD's tip. This drops the half-done
        /// merge along with all uncommitted index and working-tree changes to tracked files.
        /// </summary>
        private void HandleMergeConflicts(Repository repo)
        {
            var conflicts = repo.Index.Conflicts;

            LogMessage($"⚠️ Найдено конфликтов: {conflicts.Count()}");

            foreach (var conflict in conflicts)
            {
                // Theirs is null when the incoming side deleted the file.
                LogMessage($"🔴 Конфликт в файле: {(conflict.Theirs ?? conflict.Ours).Path}");
            }

            // Сбрасываем индекс к состоянию HEAD
            repo.Reset(ResetMode.Hard, repo.Head.Tip);
            LogMessage("↩️ Merge отменен из-за конфликтов");
        }
        /// <summary>
        /// Looks the branch up by its friendly name, so remoteBranchName must have the form
        /// remote/branch. An unknown name, or a branch without a tip, gives null.
        /// </summary>
        private string GetRemoteHeadCommitHash(Repository repo, string remoteBranchName)
        {
            var remoteBranch = repo.Branches[remoteBranchName];
            return remoteBranch?.Tip?.Sha;
        }

        private string GetLocalHeadCommitHash()
        {
            using var repo = new Repository(_repoPath);
            return repo.Head.Tip?.Sha;
        }
        /// <summary>
        /// Always checks the default origin remote and main branch. Each pass waits for the check
        /// to finish and then sleeps for the interval, so passes never overlap and the real period
        /// is the interval plus the check time. Cancellation during the delay ends the loop with an
        /// OperationCanceledException from Task.Delay; cancellation during a check takes effect
        /// after that check.
        /// </summary>
        public async Task StartPeriodicUpdateCheckAsync(TimeSpan interval,
           CancellationToken cancellationToken = default)
        {
            LogMessage($"⏰ Запуск периодической проверки каждые {interval.TotalMinutes} минут");

            while (!cancellationToken.IsCancellationRequested)
            {
                await CheckForUpdatesAndPullAsync();
                await Task.Delay(interval, cancellationToken);
            }
        }
        /// <summary>
        /// Raised only by CheckForUpdatesAndPullAsync after a successful pull. NewCommitHash is the
        /// remote tip, which differs from the new local HEAD when the merge created a commit.
        /// </summary>
        public event EventHandler<UpdateEventArgs> OnUpdateApplied;

        private readonly System.Windows.Forms.TextBox _logTextBox;

        /// <summary>
        /// Does nothing without a text box. From a non-UI thread it calls itself again through
        /// Invoke, which blocks until the UI thread has appended the line, so messages keep their
        /// order.
        /// </summary>
        private void LogMessage(string message)
        {
            if (_logTextBox == null)
            {
                return;
            }

            if (_logTextBox.InvokeRequired)
            {
                _logTextBox.Invoke(new Action<string>(LogMessage), message);
                return;
            }

            // Only the time of day is stamped, for example [14:05:09].
            string timestamp = DateTime.Now.ToString("HH:mm:ss");
            _logTextBox.AppendText($"[{timestamp}] {message}{Environment.NewLine}");
            // Moving the caret to the end before ScrollToCaret keeps the newest line in view.
            _logTextBox.SelectionStart = _logTextBox.TextLength;
            _logTextBox.ScrollToCaret();
        }
    }
}
