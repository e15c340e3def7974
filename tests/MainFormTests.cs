using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace MengHuanMultiWindow.Tests
{
    // These tests open the real window, so they need an X display (xvfb-run under Mono).
    public class MainFormTests : IDisposable
    {
        private readonly string root = Path.Combine(Path.GetTempPath(), "menghuan-" + Guid.NewGuid().ToString("N"));
        private readonly string savedDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        private readonly List<string> closedDialogs = new List<string>();
        private string fileToPick;

        public MainFormTests()
        {
            Directory.CreateDirectory(root);
            // Mono takes LocalApplicationData, where the settings files live, from XDG_DATA_HOME.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", root);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", savedDataHome);
            Directory.Delete(root, true);
        }

        private string SaveSetting(string folder, string launcherPath)
        {
            Directory.CreateDirectory(Path.Combine(root, folder));
            File.WriteAllText(Path.Combine(root, folder, "launcher-path.txt"), launcherPath);
            return launcherPath;
        }

        private string WriteScript(string path, string body)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
            Process.Start("chmod", "+x \"" + path + "\"").WaitForExit();
            return path;
        }

        private MainForm Open()
        {
            var form = new MainForm();
            form.Show();
            // A file dialog is given fileToPick; any other dialog is closed at once, its caption kept
            // for the assertions.
            var answer = new System.Windows.Forms.Timer { Interval = 100 };
            answer.Tick += delegate
            {
                foreach (Form open in Application.OpenForms.Cast<Form>().Where(open => !(open is MainForm)).ToList())
                {
                    Button openButton = ButtonOf(open, "Open");
                    if (openButton != null) { ComboBoxOf(open).Text = fileToPick; openButton.PerformClick(); }
                    else { closedDialogs.Add(open.Text); open.Close(); }
                }
            };
            answer.Start();
            form.Disposed += delegate { answer.Dispose(); };
            return form;
        }

        private static T Field<T>(MainForm form, string name)
        {
            return (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        private static Button ButtonOf(Control parent, string text)
        {
            foreach (Control child in parent.Controls)
            {
                if (child is Button && child.Text == text) return (Button)child;
                Button found = ButtonOf(child, text);
                if (found != null) return found;
            }
            return null;
        }

        private static ComboBox ComboBoxOf(Control parent)
        {
            foreach (Control child in parent.Controls)
            {
                if (child is ComboBox && ((ComboBox)child).DropDownStyle == ComboBoxStyle.DropDown) return (ComboBox)child;
                ComboBox found = ComboBoxOf(child);
                if (found != null) return found;
            }
            return null;
        }

        private static void WaitFor(Func<bool> done, int seconds)
        {
            var timer = Stopwatch.StartNew();
            while (!done() && timer.Elapsed.TotalSeconds < seconds) { Application.DoEvents(); Thread.Sleep(50); }
            Assert.True(done(), "timed out");
        }

        [Fact]
        public void LauncherIsFoundBesideTheRunningGameFirstThenInTheSettingsFiles()
        {
            string older = SaveSetting("MengHuanFiveWindow", WriteScript(Path.Combine(root, "old", "MyLauncher_x64r.exe"), ""));
            SaveSetting("MengHuanMultiWindow", Path.Combine(root, "gone", "MyLauncher_x64r.exe"));
            using (var form = Open()) Assert.Equal(older, Field<TextBox>(form, "launcherPathBox").Text);

            string current = SaveSetting("MengHuanMultiWindow", WriteScript(Path.Combine(root, "new", "MyLauncher_x64r.exe"), ""));
            using (var form = Open()) Assert.Equal(current, Field<TextBox>(form, "launcherPathBox").Text);

            // A running game three folders below a launcher wins over the saved path.
            string game = Path.Combine(root, "game", "a", "b", "c", "MyGame_x64r");
            Directory.CreateDirectory(Path.GetDirectoryName(game));
            File.Copy("/bin/sleep", game);
            Process.Start("chmod", "+x \"" + game + "\"").WaitForExit();
            string beside = WriteScript(Path.Combine(root, "game", "MyLauncher_x64r.exe"), "");
            using (var running = Process.Start(game, "30"))
            {
                try { using (var form = Open()) Assert.Equal(beside, Field<TextBox>(form, "launcherPathBox").Text); }
                finally { running.Kill(); }
            }
        }

        [Fact]
        public void BrowseAcceptsOnlyTheLauncherAndRemembersIt()
        {
            using (var form = Open())
            {
                TextBox pathBox = Field<TextBox>(form, "launcherPathBox");
                fileToPick = WriteScript(Path.Combine(root, "game", "Other.exe"), "");
                ButtonOf(form, "浏览…").PerformClick();
                Assert.Equal(new[] { "选择的文件不正确" }, closedDialogs);
                Assert.Equal("", pathBox.Text);

                fileToPick = WriteScript(Path.Combine(root, "game", "MyLauncher_x64r.exe"), "");
                ButtonOf(form, "浏览…").PerformClick();
                Assert.Equal(fileToPick, pathBox.Text);
            }
            using (var form = Open()) Assert.Equal(fileToPick, Field<TextBox>(form, "launcherPathBox").Text);
        }

        [Fact]
        public void ChoicesSetCountLayoutAndAlignment()
        {
            using (var form = Open())
            {
                ButtonOf(form, "2").PerformClick();
                ButtonOf(form, "上右").PerformClick();
                Assert.Equal(2, Field<NumericUpDown>(form, "countSelector").Value);
                Assert.Equal(2, Field<int>(form, "selectedAlignment"));

                // The layout menu is reached through the layout button's click handler.
                Button layoutButton = Field<Button>(form, "layoutChoiceButton");
                var events = (System.ComponentModel.EventHandlerList)typeof(System.ComponentModel.Component).GetProperty("Events", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(layoutButton);
                object clickKey = typeof(Control).GetFields(BindingFlags.NonPublic | BindingFlags.Static).First(field => field.Name.Contains("Click") && !field.Name.Contains("Double") && !field.Name.Contains("Mouse")).GetValue(null);
                Delegate showMenu = events[clickKey];
                var menu = (ContextMenuStrip)showMenu.Target.GetType().GetFields().First(field => field.FieldType == typeof(ContextMenuStrip)).GetValue(showMenu.Target);
                menu.Items[2].PerformClick();
                Assert.Equal(2, Field<ComboBox>(form, "layoutSelector").SelectedIndex);
                Assert.Equal("每行 3 个  ▾", layoutButton.Text);
                Assert.Equal(2, Field<NumericUpDown>(form, "countSelector").Value);

                // One-plus-four always takes five windows.
                menu.Items[5].PerformClick();
                Assert.Equal(5, Field<NumericUpDown>(form, "countSelector").Value);
                Assert.Equal(ButtonOf(form, "上右").BackColor, ButtonOf(form, "5").BackColor);
                Assert.NotEqual(ButtonOf(form, "上右").BackColor, ButtonOf(form, "2").BackColor);
            }
        }

        [Fact]
        public void FillUpStartsTheLauncherAndStopsWhenNoWindowAppears()
        {
            string marker = Path.Combine(root, "game", "started");
            SaveSetting("MengHuanMultiWindow", WriteScript(Path.Combine(root, "game", "MyLauncher_x64r.exe"), "pwd > started"));
            using (var form = Open())
            {
                Field<NumericUpDown>(form, "timeoutSelector").Value = 30;
                ButtonOf(form, "补足数量并排列").PerformClick();
                var status = Field<Label>(form, "statusLabel");
                WaitFor(() => File.Exists(marker) && status.Text == "正在启动第 1 个游戏窗口，请稍候……", 10);
                // The launcher runs in its own folder.
                Assert.Equal(Path.GetDirectoryName(marker), File.ReadAllText(marker).Trim());
                WaitFor(() => ButtonOf(form, "补足数量并排列").Enabled, 60);
                Assert.Equal("处理失败：第 1 个游戏窗口在 30 秒内没有出现。可以确认登录界面后点击“仅排列现有窗口”。", status.Text);
                Assert.Equal(new[] { "梦幻西游多开排列器" }, closedDialogs);
            }
        }

        [Fact]
        public void FillUpWithoutTheLauncherAsksToBrowseAndStartsNothing()
        {
            // A saved file with another name is shown, but refused like a missing one.
            SaveSetting("MengHuanMultiWindow", WriteScript(Path.Combine(root, "game", "Other.exe"), ""));
            using (var form = Open())
            {
                string waiting = Field<Label>(form, "statusLabel").Text;
                ButtonOf(form, "补足数量并排列").PerformClick();
                Assert.Equal(new[] { "梦幻西游多开排列器" }, closedDialogs);
                Assert.Equal(waiting, Field<Label>(form, "statusLabel").Text);
                Assert.True(ButtonOf(form, "补足数量并排列").Enabled && ButtonOf(form, "仅排列现有窗口").Enabled && ButtonOf(form, "1").Enabled);
            }
        }

        [Fact]
        public void ArrangeOnlyReportsThatNoGameWindowWasFound()
        {
            using (var form = Open())
            {
                ButtonOf(form, "仅排列现有窗口").PerformClick();
                WaitFor(() => ButtonOf(form, "仅排列现有窗口").Enabled, 10);
                Assert.Equal("没有检测到可排列的梦幻西游窗口。", Field<Label>(form, "statusLabel").Text);
                Assert.Empty(closedDialogs);
            }
        }

        [Fact]
        public void ExitClosesTheWindow()
        {
            var form = Open();
            ButtonOf(form, "退出").PerformClick();
            Assert.True(form.IsDisposed);
        }
    }
}
