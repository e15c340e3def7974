/*
 * Lets the user choose a window count, a layout and an alignment, then brings the running game
 * windows up to that count and moves and resizes them into a plan that LayoutEngine builds for the
 * screen's working area. StartWork reads every choice on the UI thread and packs it into a
 * WorkOptions snapshot. DoWork runs on a BackgroundWorker, reuses the windows it finds, starts the
 * launcher once for each missing window and finishes with a verified placement pass. Progress and
 * the final message come back through the worker's events, which update a status label and a
 * custom progress bar. The launcher path is detected at start-up, and it is saved whenever it is
 * picked or used.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace MengHuanMultiWindow
{
    /// <summary>
    /// Every control is built in code in the constructor; the hidden NumericUpDown, ComboBox and
    /// ProgressBar controls only hold values, and custom buttons and panels are what the user sees
    /// and clicks.
    /// </summary>
    internal sealed class MainForm : Form
    {
        /// <summary>
        /// The same process name is used to list the game windows and to find the launcher next to
        /// a running game.
        /// </summary>
        private const string GameProcessName = "MyGame_x64r";
        private readonly Label statusLabel;
        /// <summary>
        /// This bar is never shown; its Value and Maximum are only the numbers that
        /// UpdateProgressVisual turns into the width of progressFill.
        /// </summary>
        private readonly ProgressBar progressBar;
        private readonly TextBox launcherPathBox;
        /// <summary>
        /// This control is hidden, but it is where StartWork reads the target count from; the five
        /// count buttons and the sixth layout choice write into it.
        /// </summary>
        private readonly NumericUpDown countSelector;
        /// <summary>
        /// No visible control changes this value, so the start-up timeout stays at its 180-second
        /// default.
        /// </summary>
        private readonly NumericUpDown timeoutSelector;
        /// <summary>
        /// This control is hidden; its SelectedIndex is cast straight to LayoutType, so its item
        /// order must match the enum order.
        /// </summary>
        private readonly ComboBox layoutSelector;
        private readonly Button runButton;
        private readonly Button arrangeButton;
        private readonly Button exitButton;
        private readonly Button[] countButtons;
        private readonly Button layoutChoiceButton;
        private readonly Button[] alignmentButtons;
        private readonly Panel progressTrack;
        private readonly Panel progressFill;
        /// <summary>
        /// A new worker is made for each run, and DoWork reports progress through this field, so it
        /// has to be assigned before RunWorkerAsync is called.
        /// </summary>
        private BackgroundWorker worker;
        /// <summary>
        /// The alignment index (0 to 4) follows the order of the alignment buttons and is passed to
        /// LayoutEngine unchanged.
        /// </summary>
        private int selectedAlignment = 0;

        public MainForm()
        {
            var ink = Color.FromArgb(10, 16, 26);
            var panel = Color.FromArgb(18, 28, 42);
            var deepInk = Color.FromArgb(8, 14, 23);
            var border = Color.FromArgb(43, 61, 82);
            var accent = Color.FromArgb(255, 197, 66);
            var cyan = Color.FromArgb(54, 224, 244);
            var muted = Color.FromArgb(154, 180, 207);

            Text = "梦幻西游多开排列器 v1.0.5 - 示例作者出品 wx：Dorvatec"; ClientSize = new Size(700, 466);
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Microsoft YaHei UI", 9F); BackColor = ink; ForeColor = Color.White;
            // If the icon cannot be extracted, the error is ignored and the form opens with the
            // default icon.
            try { Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            var title = new Label { Location = new Point(18, 12), Size = new Size(664, 30), Font = new Font("Microsoft YaHei UI", 14F, FontStyle.Bold), ForeColor = accent, Text = "梦幻西游多开排列器 v1.0.5" };
            var subtitle = new Label { Location = new Point(20, 43), Size = new Size(660, 22), ForeColor = muted, Text = "自动补足游戏窗口 | 保持 4:3 比例 | 根据屏幕工作区智能排列" };
            var panelControl = new Panel { Location = new Point(16, 70), Size = new Size(668, 258), BackColor = panel };
            var launcherLabel = new Label { Location = new Point(16, 14), Size = new Size(90, 25), Text = "游戏启动器：", TextAlign = ContentAlignment.MiddleLeft };
            // The box is read-only, so the path changes only through the browse dialog; detection
            // runs during construction, before the form is shown.
            launcherPathBox = new TextBox { Location = new Point(106, 15), Size = new Size(430, 25), ReadOnly = true, TabStop = false, Text = DetectLauncherPath(), BackColor = deepInk, ForeColor = Color.FromArgb(196, 218, 238), BorderStyle = BorderStyle.None };
            var browseButton = new Button { Location = new Point(545, 13), Size = new Size(104, 29), Text = "浏览…" };
            StyleButton(browseButton, Color.FromArgb(29, 43, 62), cyan, border);
            browseButton.Click += delegate
            {
                using (var dialog = new OpenFileDialog())
                {
                    dialog.Title = "请选择梦幻西游启动器";
                    dialog.Filter = "应用程序 (*.exe)|*.exe";
                    dialog.DefaultExt = "exe";
                    dialog.AddExtension = true;
                    dialog.FilterIndex = 1;
                    dialog.CheckFileExists = true;
                    if (!String.IsNullOrEmpty(launcherPathBox.Text))
                    {
                        dialog.InitialDirectory = Path.GetDirectoryName(launcherPathBox.Text);
                    }
                    if (dialog.ShowDialog(this) == DialogResult.OK)
                    {
                        // Only a file with exactly this name, in any letter case, is accepted;
                        // StartWork makes the same check again before it launches anything.
                        if (!String.Equals(Path.GetFileName(dialog.FileName), "MyLauncher_x64r.exe", StringComparison.OrdinalIgnoreCase))
                        {
                            MessageBox.Show(this, "请选择游戏目录中的 MyLauncher_x64r.exe。", "选择的文件不正确", MessageBoxButtons.OK, MessageBoxIcon.Information);
                            return;
                        }
                        launcherPathBox.Text = dialog.FileName;
                        // The path is saved at once, so on the next start DetectLauncherPath can
                        // find it in the settings file even when no game is running.
                        SaveLauncherPath(dialog.FileName);
                    }
                }
            };

            var countLabel = new Label { Location = new Point(16, 56), Size = new Size(105, 25), Text = "多开窗口数量：", TextAlign = ContentAlignment.MiddleLeft };
            // The range 1 to 5 matches the five count buttons, and the default of 5 matches button
            // 5 being highlighted at first.
            countSelector = new NumericUpDown { Location = new Point(-100, -100), Size = new Size(1, 1), Minimum = 1, Maximum = 5, Value = 5, Visible = false };
            countButtons = new Button[5];
            for (int i = 0; i < countButtons.Length; i++)
            {
                int number = i + 1;
                var countButton = new Button { Location = new Point(126 + i * 37, 55), Size = new Size(32, 29), Text = number.ToString(), Tag = number };
                StyleButton(countButton, number == 5 ? Color.FromArgb(19, 91, 106) : Color.FromArgb(24, 37, 53), number == 5 ? cyan : Color.FromArgb(186, 207, 226), border);
                countButton.Click += delegate
                {
                    // The count comes from the clicked button's Tag, and every button is restyled
                    // so that only the matching one looks pressed.
                    int selected = Convert.ToInt32(countButton.Tag);
                    countSelector.Value = selected;
                    for (int j = 0; j < countButtons.Length; j++)
                    {
                        bool pressed = Convert.ToInt32(countButtons[j].Tag) == selected;
                        countButtons[j].BackColor = pressed ? Color.FromArgb(19, 91, 106) : Color.FromArgb(24, 37, 53);
                        countButtons[j].ForeColor = pressed ? cyan : Color.FromArgb(186, 207, 226);
                    }
                };
                countButtons[i] = countButton;
            }

            var layoutLabel = new Label { Location = new Point(329, 56), Size = new Size(75, 25), Text = "排列类型：", TextAlign = ContentAlignment.MiddleLeft };
            layoutSelector = new ComboBox { Location = new Point(-100, -100), Size = new Size(1, 1), DropDownStyle = ComboBoxStyle.DropDownList, Visible = false };
            // These items must stay in LayoutType order; index 5 is OnePlusFour.
            layoutSelector.Items.AddRange(new object[] { "自动均匀网格（推荐）", "每行 2 个", "每行 3 个", "横向一排", "纵向一列", "一拖四（五开推荐）" }); layoutSelector.SelectedIndex = 0;
            layoutChoiceButton = new Button { Location = new Point(404, 55), Size = new Size(245, 29), Text = "自动均匀网格（推荐）  ▾", TextAlign = ContentAlignment.MiddleLeft };
            StyleButton(layoutChoiceButton, Color.FromArgb(24, 37, 53), Color.FromArgb(200, 222, 241), border);
            var layoutMenu = new ContextMenuStrip
            {
                BackColor = Color.FromArgb(20, 31, 46),
                ForeColor = Color.FromArgb(205, 225, 242),
                ShowImageMargin = false,
                Font = Font
            };
            // This list repeats the layoutSelector items and must keep the same order, because a
            // menu index is written straight into SelectedIndex.
            string[] layoutNames = { "自动均匀网格（推荐）", "每行 2 个", "每行 3 个", "横向一排", "纵向一列", "一拖四（五开推荐）" };
            for (int i = 0; i < layoutNames.Length; i++)
            {
                // The index is copied inside the loop because a for-loop variable is shared by all
                // iterations; without the copy every handler would see the final value of i.
                int layoutIndex = i;
                var item = new ToolStripMenuItem(layoutNames[i]);
                item.BackColor = Color.FromArgb(20, 31, 46);
                item.ForeColor = Color.FromArgb(205, 225, 242);
                item.Click += delegate
                {
                    layoutSelector.SelectedIndex = layoutIndex;
                    layoutChoiceButton.Text = layoutNames[layoutIndex] + "  ▾";
                    // Picking the sixth layout also sets the count to 5 and restyles the count
                    // buttons; a different count can still be chosen afterwards.
                    if (layoutIndex == 5)
                    {
                        countSelector.Value = 5;
                        for (int j = 0; j < countButtons.Length; j++)
                        {
                            bool pressed = Convert.ToInt32(countButtons[j].Tag) == 5;
                            countButtons[j].BackColor = pressed ? Color.FromArgb(19, 91, 106) : Color.FromArgb(24, 37, 53);
                            countButtons[j].ForeColor = pressed ? cyan : Color.FromArgb(186, 207, 226);
                        }
                    }
                };
                layoutMenu.Items.Add(item);
            }
            // The menu opens just below the button, lined up with its left edge.
            layoutChoiceButton.Click += delegate { layoutMenu.Show(layoutChoiceButton, new Point(0, layoutChoiceButton.Height)); };

            // The range is 30 to 300 seconds in steps of 30; StartWork converts this value into
            // StartupTimeoutSeconds.
            timeoutSelector = new NumericUpDown { Location = new Point(-100, -100), Size = new Size(1, 1), Minimum = 30, Maximum = 300, Increment = 30, Value = 180, Visible = false };
            var alignmentLabel = new Label { Location = new Point(16, 94), Size = new Size(75, 27), Text = "对齐方式：", TextAlign = ContentAlignment.MiddleLeft };
            string[] alignmentNames = { "居中", "上左", "上右", "下左", "下右" };
            alignmentButtons = new Button[alignmentNames.Length];
            for (int i = 0; i < alignmentNames.Length; i++)
            {
                var button = new Button { Location = new Point(91 + i * 111, 92), Size = new Size(101, 29), Text = alignmentNames[i], Tag = i };
                StyleButton(button, i == 0 ? Color.FromArgb(19, 91, 106) : Color.FromArgb(24, 37, 53), i == 0 ? cyan : Color.FromArgb(186, 207, 226), border);
                button.Click += delegate
                {
                    // The alignment comes from the button's Tag; the selected button is then
                    // highlighted by the same restyling loop that the count buttons use.
                    selectedAlignment = Convert.ToInt32(button.Tag);
                    for (int j = 0; j < alignmentButtons.Length; j++)
                    {
                        bool pressed = Convert.ToInt32(alignmentButtons[j].Tag) == selectedAlignment;
                        alignmentButtons[j].BackColor = pressed ? Color.FromArgb(19, 91, 106) : Color.FromArgb(24, 37, 53);
                        alignmentButtons[j].ForeColor = pressed ? cyan : Color.FromArgb(186, 207, 226);
                    }
                };
                alignmentButtons[i] = button;
            }

            statusLabel = new Label { AutoEllipsis = true, Location = new Point(16, 132), Size = new Size(633, 32), ForeColor = cyan, Text = "等待操作：请选择数量和排列方式，然后点击“补足数量并排列”。" };
            progressBar = new ProgressBar { Location = new Point(-100, -100), Size = new Size(1, 1), Minimum = 0, Maximum = 5, Visible = false };
            progressTrack = new Panel { Location = new Point(16, 165), Size = new Size(633, 8), BackColor = deepInk };
            // The fill panel sits inside the track at (0,0); only its width changes, in
            // UpdateProgressVisual.
            progressFill = new Panel { Location = new Point(0, 0), Size = new Size(0, 8), BackColor = cyan };
            progressTrack.Controls.Add(progressFill);
            runButton = new Button { Location = new Point(16, 189), Size = new Size(202, 36), Text = "补足数量并排列" };
            StyleButton(runButton, Color.FromArgb(21, 69, 82), cyan, Color.FromArgb(28, 104, 120));
            // true means missing windows are launched; the arrange button passes false, so only
            // windows that already exist are moved.
            runButton.Click += delegate { StartWork(true); };
            arrangeButton = new Button { Location = new Point(232, 189), Size = new Size(202, 36), Text = "仅排列现有窗口" };
            StyleButton(arrangeButton, Color.FromArgb(29, 43, 62), Color.White, border);
            arrangeButton.Click += delegate { StartWork(false); };
            exitButton = new Button { Location = new Point(448, 189), Size = new Size(201, 36), Text = "退出" };
            StyleButton(exitButton, Color.FromArgb(29, 43, 62), Color.White, border);
            exitButton.Click += delegate { Close(); };
            var note = new Label { Location = new Point(16, 234), Size = new Size(633, 22), ForeColor = muted, Text = "已有窗口会被复用；不足时才逐个启动，多余窗口不会被关闭。" };

            var helperPanel = new Panel { Location = new Point(16, 341), Size = new Size(668, 108), BackColor = panel };
            var helperTitle = new Label { Location = new Point(16, 10), Size = new Size(330, 27), Font = new Font("Microsoft YaHei UI", 11F, FontStyle.Bold), ForeColor = accent, Text = "金手指辅助" };
            var helperFeatures = new Label { Location = new Point(16, 44), Size = new Size(633, 23), ForeColor = Color.FromArgb(220, 233, 246), Text = "梦幻西游手游全能助手 | 自动挖图 | 自动320/520 任务 | 无限捉鬼" };
            var helperNote = new Label { Location = new Point(16, 73), Size = new Size(633, 23), ForeColor = muted, Text = "不动游戏配置，依赖图像识别，安全拟人化操作" };
            var helperButton = new Button
            {
                Location = new Point(390, 35),
                Size = new Size(258, 38),
                Font = new Font("Microsoft YaHei UI", 10.5F, FontStyle.Bold),
                Text = "金手指辅助下载  helper.example"
            };
            StyleButton(helperButton, Color.FromArgb(17, 59, 69), cyan, Color.FromArgb(17, 59, 69));
            helperButton.Click += delegate
            {
                try
                {
                    // The address is opened through the shell, and any exception is ignored so
                    // that a failed launch never shows an error.
                    Process.Start(new ProcessStartInfo("https://helper.example") { UseShellExecute = true });
                }
                catch { }
            };

            panelControl.Controls.AddRange(new Control[] { launcherLabel, launcherPathBox, browseButton, countLabel, layoutLabel });
            panelControl.Controls.AddRange(countButtons);
            panelControl.Controls.Add(layoutChoiceButton);
            panelControl.Controls.Add(alignmentLabel);
            panelControl.Controls.AddRange(alignmentButtons);
            panelControl.Controls.Add(statusLabel);
            panelControl.Controls.AddRange(new Control[] { progressTrack, runButton, arrangeButton, exitButton, note });
            helperPanel.Controls.Add(helperTitle);
            helperPanel.Controls.Add(helperButton);
            helperPanel.Controls.Add(helperFeatures);
            helperPanel.Controls.Add(helperNote);
            Controls.AddRange(new Control[] { title, subtitle, panelControl, helperPanel });
            // When the form first appears, focus is cleared and the caret is moved to the end of
            // the path, so a long path shows its final part.
            Shown += delegate { ActiveControl = null; launcherPathBox.SelectionStart = launcherPathBox.TextLength; launcherPathBox.SelectionLength = 0; };
        }

        /// <summary>
        /// Applies a flat look and colours; the selection handlers later change only BackColor and
        /// ForeColor.
        /// </summary>
        private static void StyleButton(Button button, Color backColor, Color foreColor, Color borderColor)
        {
            button.FlatStyle = FlatStyle.Flat;
            button.BackColor = backColor;
            button.ForeColor = foreColor;
            button.FlatAppearance.BorderColor = borderColor;
            button.FlatAppearance.BorderSize = 0;
            button.Cursor = Cursors.Hand;
        }

        /// <summary>
        /// Locks the inputs, validates the launcher only when launching, copies every setting into
        /// WorkOptions on the UI thread and starts the worker; if validation fails, every control
        /// is unlocked again before returning.
        /// </summary>
        private void StartWork(bool launchMissing)
        {
            // The buttons are disabled during a run as well; this check also stops a second start
            // while the worker is busy.
            if (worker != null && worker.IsBusy) return;
            runButton.Enabled = false; arrangeButton.Enabled = false;
            for (int i = 0; i < countButtons.Length; i++) countButtons[i].Enabled = false;
            for (int i = 0; i < alignmentButtons.Length; i++) alignmentButtons[i].Enabled = false;
            layoutChoiceButton.Enabled = false;
            string launcherPath = launcherPathBox.Text.Trim();
            // Arrange-only mode skips this check, so windows can be arranged even without a valid
            // launcher path.
            if (launchMissing && (!File.Exists(launcherPath) || !String.Equals(Path.GetFileName(launcherPath), "MyLauncher_x64r.exe", StringComparison.OrdinalIgnoreCase)))
            {
                MessageBox.Show(this, "请先点击“浏览”，选择 MyLauncher_x64r.exe。", "梦幻西游多开排列器", MessageBoxButtons.OK, MessageBoxIcon.Information);
                runButton.Enabled = true; arrangeButton.Enabled = true;
                for (int i = 0; i < countButtons.Length; i++) countButtons[i].Enabled = true;
                for (int i = 0; i < alignmentButtons.Length; i++) alignmentButtons[i].Enabled = true;
                layoutChoiceButton.Enabled = true; return;
            }
            // A path that exists is saved even in arrange-only mode.
            if (File.Exists(launcherPath)) SaveLauncherPath(launcherPath);
            launcherPathBox.Enabled = false; countSelector.Enabled = false; layoutSelector.Enabled = false; timeoutSelector.Enabled = false;
            // These values are read here because DoWork runs on another thread and must not touch
            // the controls.
            int target = Convert.ToInt32(countSelector.Value);
            int timeoutSeconds = Convert.ToInt32(timeoutSelector.Value);
            progressBar.Value = 0;
            progressBar.Maximum = target;
            UpdateProgressVisual();
            statusLabel.Text = "正在检查游戏窗口……";
            worker = new BackgroundWorker { WorkerReportsProgress = true };
            worker.DoWork += DoWork;
            // The value is clamped because ProgressBar.Value throws when it is out of range; for
            // example, a report of 5 with target 3 is stored as 3.
            worker.ProgressChanged += delegate(object sender, ProgressChangedEventArgs e)
            {
                progressBar.Value = Math.Max(0, Math.Min(progressBar.Maximum, e.ProgressPercentage));
                UpdateProgressVisual();
                statusLabel.Text = Convert.ToString(e.UserState);
            };
            // Every control is unlocked whatever the outcome; on an error the bar stays where it
            // was, and on success it fills completely and the form is activated to bring it back
            // to the front after the game windows have moved.
            worker.RunWorkerCompleted += delegate(object sender, RunWorkerCompletedEventArgs e)
            {
                runButton.Enabled = true; arrangeButton.Enabled = true;
                for (int i = 0; i < countButtons.Length; i++) countButtons[i].Enabled = true;
                for (int i = 0; i < alignmentButtons.Length; i++) alignmentButtons[i].Enabled = true;
                layoutChoiceButton.Enabled = true; launcherPathBox.Enabled = true; countSelector.Enabled = true; layoutSelector.Enabled = true; timeoutSelector.Enabled = true;
                if (e.Error != null)
                {
                    statusLabel.Text = "处理失败：" + e.Error.Message;
                    MessageBox.Show(this, e.Error.Message, "梦幻西游多开排列器", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                progressBar.Value = progressBar.Maximum; UpdateProgressVisual(); statusLabel.Text = Convert.ToString(e.Result);
                Activate();
            };
            // The target area is the working area, without the taskbar, of the screen that holds
            // this form.
            worker.RunWorkerAsync(new WorkOptions { TargetCount = target, Layout = (LayoutType)layoutSelector.SelectedIndex, Alignment = selectedAlignment, LaunchMissing = launchMissing, LauncherPath = launcherPath, StartupTimeoutSeconds = timeoutSeconds, TargetArea = Screen.FromControl(this).WorkingArea });
        }

        /// <summary>
        /// The fill width is the track width times Value divided by Maximum, using integer
        /// division; for example 633 * 2 / 5 = 253. Math.Max(1, …) prevents a division by zero.
        /// </summary>
        private void UpdateProgressVisual()
        {
            int maximum = Math.Max(1, progressBar.Maximum);
            int width = progressTrack.ClientSize.Width * progressBar.Value / maximum;
            progressFill.Size = new Size(width, progressTrack.ClientSize.Height);
        }

        /// <summary>
        /// Existing windows are arranged first with layoutCount = target, so slots stay free for
        /// windows still to come; missing windows are then launched one at a time, and the pass
        /// ends with a settle wait and a verified arrangement. Any exception thrown here reaches
        /// RunWorkerCompleted as e.Error.
        /// </summary>
        private void DoWork(object sender, DoWorkEventArgs e)
        {
            var options = (WorkOptions)e.Argument;
            int target = options.TargetCount;
            if (options.LaunchMissing && !File.Exists(options.LauncherPath)) throw new FileNotFoundException("找不到梦幻西游启动器。", options.LauncherPath);
            var windows = GetGameWindows();
            worker.ReportProgress(Math.Min(windows.Count, target), String.Format("检测到 {0} 个游戏窗口。", windows.Count));
            int existingToUse = Math.Min(target, windows.Count);
            if (existingToUse > 0)
            {
                // The early passes use verify = false, so each window is placed once with no
                // retry.
                ArrangeWindows(windows.Take(existingToUse).ToList(), options.Layout, target, options.Alignment, options.TargetArea, false);
            }

            // Each pass starts the launcher once and waits for the window count to grow by one; a
            // timeout ends the whole run.
            while (options.LaunchMissing && windows.Count < target)
            {
                int launchOrdinal = windows.Count + 1;
                worker.ReportProgress(windows.Count, String.Format("正在启动第 {0} 个游戏窗口，请稍候……", launchOrdinal));
                int before = windows.Count;
                Process.Start(new ProcessStartInfo { FileName = options.LauncherPath, WorkingDirectory = Path.GetDirectoryName(options.LauncherPath), UseShellExecute = true });
                // WaitForWindowCount returns the latest list even after a timeout, so the check
                // below compares the count with before; if two windows appear at once, the loop
                // can finish early.
                windows = WaitForWindowCount(before + 1, TimeSpan.FromSeconds(options.StartupTimeoutSeconds));
                if (windows.Count <= before) throw new TimeoutException(String.Format("第 {0} 个游戏窗口在 {1} 秒内没有出现。可以确认登录界面后点击“仅排列现有窗口”。", launchOrdinal, options.StartupTimeoutSeconds));
                worker.ReportProgress(Math.Min(windows.Count, target), String.Format("第 {0} 个窗口已打开。", launchOrdinal));
                // Take(target) keeps any windows beyond the target from being moved.
                ArrangeWindows(windows.Take(target).ToList(), options.Layout, target, options.Alignment, options.TargetArea, false);
            }

            // The windows are listed again, because some may have closed or appeared since the
            // last pass.
            windows = GetGameWindows();
            int arrangedCount = Math.Min(target, windows.Count);
            if (arrangedCount > 0)
            {
                worker.ReportProgress(arrangedCount, "正在统一窗口大小并校验最终排列……");
                // This waits up to 4 seconds for the window rectangles to stop changing before the
                // verified placement.
                WaitForWindowsToSettle(windows.Take(arrangedCount).ToList(), TimeSpan.FromSeconds(4));
                // When launching, the plan keeps target slots to match the earlier passes; in
                // arrange-only mode it uses the number of windows found, so 3 windows with target
                // 5 fill a 3-window plan.
                bool verified = ArrangeWindows(windows.Take(arrangedCount).ToList(), options.Layout, options.LaunchMissing ? target : arrangedCount, options.Alignment, options.TargetArea, true);
                if (!verified) throw new InvalidOperationException("游戏窗口拒绝了统一尺寸，程序已重试 4 次。请确认游戏没有最小化，并尝试以管理员身份运行排列器。");
            }
            // A fresh count shows whether windows beyond the target are still open, so the message
            // can say they were not closed.
            int current = GetGameWindows().Count;
            if (arrangedCount == 0) e.Result = "没有检测到可排列的梦幻西游窗口。";
            else if (current > target) e.Result = String.Format("已排列前 {0} 个窗口；当前共检测到 {1} 个，未关闭多余窗口。", target, current);
            else e.Result = String.Format("{0} 个游戏窗口已排列完成。", arrangedCount);
        }

        /// <summary>
        /// Polls every 200 ms and returns as soon as the count reaches expected; on timeout it
        /// returns the list from the last poll, and the call before the loop covers a zero timeout.
        /// </summary>
        private static List<GameWindow> WaitForWindowCount(int expected, TimeSpan timeout)
        {
            var timer = Stopwatch.StartNew();
            var windows = GetGameWindows();
            while (timer.Elapsed < timeout)
            {
                windows = GetGameWindows();
                if (windows.Count >= expected) return windows;
                Thread.Sleep(200);
            }
            return windows;
        }

        /// <summary>
        /// Counts as settled after three polls in a row with no rectangle changes; the first poll
        /// always counts as a change because previous is empty, so at least four polls and 600 ms
        /// of sleep are needed. A window whose rectangle cannot be read is skipped, and a timeout
        /// simply returns.
        /// </summary>
        private static void WaitForWindowsToSettle(IList<GameWindow> windows, TimeSpan timeout)
        {
            if (windows.Count == 0) return;
            var timer = Stopwatch.StartNew();
            var previous = new Dictionary<IntPtr, Rectangle>();
            int stableIntervals = 0;
            while (timer.Elapsed < timeout)
            {
                bool changed = false;
                for (int i = 0; i < windows.Count; i++)
                {
                    Rectangle current;
                    if (!TryGetWindowRectangle(windows[i].Handle, out current)) continue;
                    Rectangle old;
                    // A rectangle counts as changed when it is new or differs from the one stored
                    // for that handle; the new value replaces the stored one.
                    if (!previous.TryGetValue(windows[i].Handle, out old) || old != current) { previous[windows[i].Handle] = current; changed = true; }
                }
                stableIntervals = changed ? 0 : stableIntervals + 1;
                if (stableIntervals >= 3) return;
                Thread.Sleep(200);
            }
        }

        /// <summary>
        /// Tries three sources in order: a running game process, then the saved settings files,
        /// then the application folder; if none works it returns an empty string.
        /// </summary>
        private static string DetectLauncherPath()
        {
            foreach (var process in Process.GetProcessesByName(GameProcessName))
            {
                try
                {
                    // Reading MainModule can throw for some processes; the catch moves on to the
                    // next process.
                    string executablePath = process.MainModule.FileName;
                    var directory = new DirectoryInfo(Path.GetDirectoryName(executablePath));
                    // Goes up three parent folders from the game executable, stopping early at the
                    // root; for example, <root>\a\b\c\game.exe leads to
                    // <root>\MyLauncher_x64r.exe.
                    for (int i = 0; i < 3 && directory.Parent != null; i++) directory = directory.Parent;
                    string launcherPath = Path.Combine(directory.FullName, "MyLauncher_x64r.exe");
                    if (File.Exists(launcherPath)) return launcherPath;
                }
                catch { }
                finally { process.Dispose(); }
            }

            // The current settings file is checked before the legacy folder's file.
            string[] settingsPaths = { GetSettingsPath(), GetLegacySettingsPath() };
            foreach (string settingsPath in settingsPaths)
            {
                try
                {
                    if (File.Exists(settingsPath))
                    {
                        // The saved text is trimmed so that whitespace around it does not break
                        // the File.Exists check.
                        string savedPath = File.ReadAllText(settingsPath).Trim();
                        if (File.Exists(savedPath)) return savedPath;
                    }
                }
                catch { }
            }

            string sameFolderLauncher = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MyLauncher_x64r.exe");
            if (File.Exists(sameFolderLauncher)) return sameFolderLauncher;
            return String.Empty;
        }

        /// <summary>
        /// Writes only to the current settings location and creates its folder if needed; any error
        /// is ignored, so a failed save never blocks a run.
        /// </summary>
        private static void SaveLauncherPath(string launcherPath)
        {
            try { string path = GetSettingsPath(); Directory.CreateDirectory(Path.GetDirectoryName(path)); File.WriteAllText(path, launcherPath); }
            catch { }
        }

        private static string GetSettingsPath() { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MengHuanMultiWindow", "launcher-path.txt"); }

        private static string GetLegacySettingsPath() { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MengHuanFiveWindow", "launcher-path.txt"); }

        /// <summary>
        /// Refresh makes MainWindowHandle current, and processes without a main window are skipped.
        /// When the start time cannot be read it becomes MaxValue, which sorts that window last.
        /// </summary>
        private static List<GameWindow> GetGameWindows()
        {
            var windows = new List<GameWindow>();
            foreach (var process in Process.GetProcessesByName(GameProcessName))
            {
                try
                {
                    process.Refresh();
                    if (process.MainWindowHandle == IntPtr.Zero) continue;
                    DateTime started;
                    try { started = process.StartTime; } catch { started = DateTime.MaxValue; }
                    windows.Add(new GameWindow { Handle = process.MainWindowHandle, ProcessId = process.Id, Started = started });
                }
                catch { }
                finally { process.Dispose(); }
            }
            // Duplicate handles are removed, and windows are ordered by start time and then
            // process id, so the earliest windows get the first slots and the newest ones are left
            // over.
            return windows.GroupBy(item => item.Handle).Select(group => group.First()).OrderBy(item => item.Started).ThenBy(item => item.ProcessId).ToList();
        }

        /// <summary>
        /// Measures the frame, builds a plan for layoutCount slots and places as many windows as
        /// there are both windows and slots. Without verify it makes one pass and returns whether
        /// every SetWindowPos call reported success; with verify it makes up to 4 passes, each
        /// checked against the plan after 300 ms.
        /// </summary>
        private static bool ArrangeWindows(IList<GameWindow> windows, LayoutType layout, int layoutCount, int alignment, Rectangle targetArea, bool verify)
        {
            const uint positionFlags = 0x0054; // SWP_NOZORDER | SWP_NOACTIVATE | SWP_SHOWWINDOW
            if (windows.Count == 0 || layoutCount <= 0) return false;
            int frameWidth, frameHeight;
            MeasureFrame(windows, out frameWidth, out frameHeight);
            var plan = global::MengHuanMultiWindow.LayoutEngine.CreatePlan(targetArea, layoutCount, layout, alignment, frameWidth, frameHeight);
            // With fewer windows than slots, the remaining slots stay empty; windows beyond the
            // plan are not touched.
            int count = Math.Min(windows.Count, plan.Rectangles.Count);
            int attempts = verify ? 4 : 1;
            for (int attempt = 0; attempt < attempts; attempt++)
            {
                bool reportedSuccess = true;
                for (int i = 0; i < count; i++)
                {
                    IntPtr handle = windows[i].Handle;
                    Rectangle rectangle = plan.Rectangles[i];
                    // Each window is restored first so that a minimized or maximized window takes
                    // the new bounds.
                    NativeMethods.ShowWindow(handle, NativeMethods.SW_RESTORE);
                    if (!NativeMethods.SetWindowPos(handle, IntPtr.Zero, rectangle.X, rectangle.Y, rectangle.Width, rectangle.Height, positionFlags))
                        reportedSuccess = false;
                }
                if (!verify) return reportedSuccess;
                Thread.Sleep(300);
                bool verified = true;
                for (int i = 0; i < count; i++)
                {
                    Rectangle actual;
                    // A single window that cannot be read or is more than 3 px off fails the whole
                    // attempt, and the next pass places every window again.
                    if (!TryGetWindowRectangle(windows[i].Handle, out actual) || !RectanglesNearlyEqual(actual, plan.Rectangles[i], 3)) { verified = false; break; }
                }
                if (verified) return true;
            }
            return false;
        }

        /// <summary>
        /// Frame size is the outer size minus the client size of the first window whose difference
        /// is within 0–100 wide and 0–150 high; for example 1040x807 outer and 1024x768 client give
        /// 16x39. If no window qualifies, the defaults stay.
        /// </summary>
        private static void MeasureFrame(IList<GameWindow> windows, out int frameWidth, out int frameHeight)
        {
            frameWidth = 16;
            frameHeight = 39;
            for (int i = 0; i < windows.Count; i++)
            {
                NativeMethods.RECT outer, inner;
                if (NativeMethods.GetWindowRect(windows[i].Handle, out outer) && NativeMethods.GetClientRect(windows[i].Handle, out inner))
                {
                    int width = outer.Right - outer.Left - (inner.Right - inner.Left);
                    int height = outer.Bottom - outer.Top - (inner.Bottom - inner.Top);
                    if (width >= 0 && width <= 100 && height >= 0 && height <= 150) { frameWidth = width; frameHeight = height; return; }
                }
            }
        }

        private static bool TryGetWindowRectangle(IntPtr handle, out Rectangle rectangle)
        {
            NativeMethods.RECT area;
            // The Win32 RECT is converted with FromLTRB; on failure the rectangle is set to Empty
            // and false is returned.
            if (NativeMethods.GetWindowRect(handle, out area)) { rectangle = Rectangle.FromLTRB(area.Left, area.Top, area.Right, area.Bottom); return true; }
            rectangle = Rectangle.Empty;
            return false;
        }

        /// <summary>
        /// All four values must be within tolerance; for example, an X of 102 against a planned 100
        /// with tolerance 3 passes.
        /// </summary>
        private static bool RectanglesNearlyEqual(Rectangle first, Rectangle second, int tolerance)
        {
            return Math.Abs(first.X - second.X) <= tolerance && Math.Abs(first.Y - second.Y) <= tolerance
                && Math.Abs(first.Width - second.Width) <= tolerance && Math.Abs(first.Height - second.Height) <= tolerance;
        }

        /// <summary>
        /// Arranges at most the first five windows with their own count, alignment 0 and a verified
        /// placement, using the primary screen's working area when no test area is given.
        /// </summary>
        internal static bool ArrangeExistingForDiagnostics(Rectangle? testArea, LayoutType layout)
        {
            var windows = GetGameWindows().Take(5).ToList();
            if (windows.Count == 0) return false;
            return ArrangeWindows(windows, layout, windows.Count, 0, testArea ?? Screen.PrimaryScreen.WorkingArea, true);
        }

        /// <summary>
        /// The enum order must match the layoutSelector items, because the selected index is cast
        /// to this type.
        /// </summary>
        internal enum LayoutType { AutoGrid, TwoPerRow, ThreePerRow, Horizontal, Vertical, OnePlusFour }
        /// <summary>
        /// Started and ProcessId set the order in which windows fill the layout slots.
        /// </summary>
        private sealed class GameWindow { public IntPtr Handle; public int ProcessId; public DateTime Started; }
        /// <summary>
        /// A snapshot of every setting, made on the UI thread so DoWork never reads the controls.
        /// </summary>
        private sealed class WorkOptions { public int TargetCount; public LayoutType Layout; public int Alignment; public bool LaunchMissing; public string LauncherPath; public int StartupTimeoutSeconds; public Rectangle TargetArea; }
    }
}
