using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace GITs.Tests
{
    public class MainFormTests
    {
        [Fact]
        public void CommitAndPushButtonPushesAndLogs()
        {
            using var repos = new TempRepos();
            File.WriteAllText(Path.Combine(repos.Work, "b.txt"), "new");
            using var form = new MainForm();
            // Showing the form creates its window handle, so Invoke calls from push callbacks have
            // a window to run on.
            form.Show();
            form.RepoPathTextBox.Text = repos.Work;
            form.UserNameTextBox.Text = "Tester";
            form.UserEmailTextBox.Text = "tester@example.com";
            form.CommitMessageTextBox.Text = "from the form";

            form.CommitAndPushButton.PerformClick();
            // The click handler is async void and returns at once. DoEvents pumps the queued
            // Invoke calls for up to 30 seconds.
            var deadline = DateTime.Now.AddSeconds(30);
            while (!form.LogTextBox.Text.Contains("Успешно отправлено на сервер") && DateTime.Now < deadline)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }

            Assert.Contains("Успешно отправлено на сервер", form.LogTextBox.Text);
            Assert.Equal("from the form", TempRepos.Git(repos.Remote, "log -1 --format=%s"));
        }
    }
}
