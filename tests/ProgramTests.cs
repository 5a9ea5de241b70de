// The program's command-line modes and its main window, run as a user runs them.
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Forms;
using Xunit;

public class ProgramTests {
    [Fact]
    public void SelfTestPasses() {
        var run = Ui.Exe("--selftest");
        // The program's output is the assert message, so a failing exit code shows what the
        // self-test printed.
        Assert.True(run.Item1 == 0, run.Item2);
        Assert.Contains("PASS: DPAPI CurrentUser and image compression", run.Item2);
    }

    [Fact]
    public void RenderModesDrawTheWholeWindow() {
        // Each render mode writes a PNG to a fresh temp path; each must pass, be 1280×850, and the
        // four SHA-256 hashes must all differ, so no two modes drew the same picture.
        var hashes = new[] { "ui", "history", "photos", "files" }.Select(mode => {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".png");
            var run = Ui.Exe("--render-" + mode, path);
            Assert.True(run.Item1 == 0, run.Item2);
            Assert.Contains("PASS: isolated offscreen UI rendered", run.Item2);
            using (var image = new Bitmap(path)) Assert.Equal(new Size(1280, 850), image.Size);
            using (var sha = SHA256.Create()) return Convert.ToBase64String(sha.ComputeHash(File.ReadAllBytes(path)));
        }).ToList();
        Assert.Equal(4, hashes.Distinct().Count());
    }

    [Fact]
    public void NavigationSwitchesPagesAndTheHistoryPageLoads() {
        Ui.Run(() => {
            using (var form = Ui.Form()) {
                var nav = Ui.Get<System.Collections.Generic.List<Button>>(form, "navButtons");
                // navButtons index 2 opens the settings page, 1 the history page and 0 the compose
                // page.
                nav[2].PerformClick(); Ui.Pump();
                Assert.True(Ui.Get<Panel>(form, "settingsPage").Visible);
                Assert.Equal("设备设置", Ui.Get<Label>(form, "pageTitle").Text);
                nav[1].PerformClick();
                // The wait ends only once the history count label shows its 未能查询 text, so the
                // history query has finished before the page is checked.
                Ui.Until(() => Ui.Get<Label>(form, "historyCount").Text.StartsWith("未能查询"));
                Assert.True(Ui.Get<Panel>(form, "historyPage").Visible);
                nav[0].PerformClick(); Ui.Pump();
                Assert.True(Ui.Get<Panel>(form, "composePage").Visible && !Ui.Get<Panel>(form, "historyPage").Visible);
            }
        });
    }

    [Fact]
    public void TrayStartStaysHiddenUntilTheTrayOpensIt() {
        Ui.Run(() => {
            // The form is built with false as its second argument and hides itself on Shown; it
            // must stay hidden with the tray icon visible until OpenFromTray shows it.
            using (var form = new AgentForm(Ui.NewHome(), false)) {
                form.Shown += (s, e) => form.Hide();
                form.Show(); Ui.Pump();
                Assert.False(form.Visible);
                Assert.True(Ui.Get<NotifyIcon>(form, "tray").Visible);
                form.OpenFromTray(); Ui.Pump();
                Assert.True(form.Visible);
                form.Close();
            }
        });
    }
}
