using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace GITs
{
    /// <summary>
    /// Главное окно: поля репозитория, кнопки операций GitService и журнал, в который GitService
    /// пишет все свои сообщения.
    /// </summary>
    public class MainForm : Form
    {
        internal readonly TextBox RepoPathTextBox = new TextBox();
        internal readonly TextBox UserNameTextBox = new TextBox();
        internal readonly TextBox UserEmailTextBox = new TextBox();
        internal readonly TextBox CommitMessageTextBox = new TextBox();
        /// <summary>
        /// The interval runs from 1 to 1440 minutes, which is one minute to one day, and starts at
        /// 5.
        /// </summary>
        internal readonly NumericUpDown IntervalUpDown = new NumericUpDown { Minimum = 1, Maximum = 1440, Value = 5 };
        internal readonly TextBox LogTextBox = new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            Dock = DockStyle.Fill
        };
        internal readonly Button CommitAndPushButton;
        /// <summary>
        /// This is null until the first start, which is why Stop uses ?. and does nothing before
        /// then. Each start replaces it, so Stop cancels the most recently started loop.
        /// </summary>
        private CancellationTokenSource _periodicCheckCancellation;

        public MainForm()
        {
            Text = "GITs";
            ClientSize = new Size(760, 560);

            var fields = new TableLayoutPanel { Dock = DockStyle.Top, ColumnCount = 2, AutoSize = true };
            fields.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            AddField(fields, "Папка репозитория:", RepoPathTextBox);
            AddField(fields, "Имя пользователя:", UserNameTextBox);
            AddField(fields, "E-mail пользователя:", UserEmailTextBox);
            AddField(fields, "Сообщение коммита:", CommitMessageTextBox);
            AddField(fields, "Интервал проверки (минут):", IntervalUpDown);

            var buttons = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
            CommitAndPushButton = AddButton(buttons, "Коммит и отправка", CommitAndPush);
            // Each click builds a fresh service, so the current path, name and email always apply.
            AddButton(buttons, "Проверить обновления", async (s, e) => await CreateService().CheckForUpdatesAndPullAsync());
            AddButton(buttons, "Запустить проверку", StartPeriodicCheck);
            AddButton(buttons, "Остановить проверку", (s, e) => _periodicCheckCancellation?.Cancel());
            // ShowErrors only catches exceptions thrown synchronously by the action. Any such
            // error is written to the log instead of escaping the click handler.
            AddButton(buttons, "Статус", (s, e) => ShowErrors(() => CreateService().ShowStatus()));
            AddButton(buttons, "Текущая ветка", (s, e) => ShowErrors(() => Log($"🌿 Текущая ветка: {CreateService().GetCurrentBranch()}")));
            AddButton(buttons, "Последний коммит", (s, e) => ShowErrors(() => Log($"📋 Последний коммит: {CreateService().GetLastCommitHash()}")));

            // Журнал добавляется первым, чтобы занять место, оставшееся после полей и кнопок.
            Controls.Add(LogTextBox);
            Controls.Add(buttons);
            Controls.Add(fields);
        }

        private static void AddField(TableLayoutPanel panel, string label, Control field)
        {
            field.Dock = DockStyle.Fill;
            panel.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left });
            panel.Controls.Add(field);
        }

        private static Button AddButton(FlowLayoutPanel panel, string text, EventHandler onClick)
        {
            var button = new Button { Text = text, AutoSize = true };
            button.Click += onClick;
            panel.Controls.Add(button);
            return button;
        }

        /// <summary>
        /// The service is built anew for each operation, so edits to the fields take effect on the
        /// next click. The handler logs every update the service applies.
        /// </summary>
        private GitService CreateService()
        {
            var service = new GitService(RepoPathTextBox.Text, UserNameTextBox.Text, UserEmailTextBox.Text, LogTextBox);
            service.OnUpdateApplied += (s, e) =>
                Log($"🔔 Обновление применено: {e.OldCommitHash} → {e.NewCommitHash} ({e.UpdateTime:yyyy-MM-dd HH:mm:ss})");
            return service;
        }

        private async void CommitAndPush(object sender, EventArgs e)
        {
            // libgit2 сообщает о ходе push из своих потоков, и журнал ждет окно через Invoke,
            // поэтому push идет вне потока окна.
            var service = CreateService();
            // The text is read here on the UI thread, because the push runs on another thread and
            // Windows Forms controls should only be touched from the thread that created them.
            var message = CommitMessageTextBox.Text;
            await Task.Run(() => service.CommitAndPush(message));
        }

        private async void StartPeriodicCheck(object sender, EventArgs e)
        {
            // Одна служба и один токен на весь цикл; кнопка запуска недоступна, пока он идет.
            var startButton = (Button)sender;
            // The button is disabled so a second loop cannot start alongside this one. It is
            // enabled again after the loop ends.
            startButton.Enabled = false;
            _periodicCheckCancellation = new CancellationTokenSource();
            try
            {
                await CreateService().StartPeriodicUpdateCheckAsync(
                    TimeSpan.FromMinutes((double)IntervalUpDown.Value), _periodicCheckCancellation.Token);
            }
            catch (OperationCanceledException)
            {
                // Отмена во время ожидания - обычный способ остановить цикл.
            }
            Log("⏹ Периодическая проверка остановлена");
            startButton.Enabled = true;
        }

        private void ShowErrors(Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                Log($"❌ Ошибка: {ex.Message}");
            }
        }

        private void Log(string message)
        {
            // Local time is used, so an entry looks like "[14:03:07] message".
            LogTextBox.AppendText($"[{DateTime.Now:HH:mm:ss}] {message}{Environment.NewLine}");
        }
    }
}
