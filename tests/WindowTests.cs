using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace IXVATO.CloudPack.Tests {
    public class WindowTests : TestBase {
        private static string Text(PackWindow window, string control) { return ((Control)Field(window, control)).Text; }

        private static void Click(PackWindow window, string button) { ((Button)Field(window, button)).PerformClick(); }

        private static bool Packed(PackWindow window) { return Text(window, "status").StartsWith("已生成"); }

        private static Button Button(Form dialog, string text) { return dialog.Controls.OfType<Button>().First(b => b.Text == text); }

        // Mono's folder dialog: its own SelectedPath is set through the form that shows it, then OK.
        private static Action<Form> ChooseFolder(string folder) {
            return dialog => {
                ((FolderBrowserDialog)dialog.GetType().GetField("owner", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(dialog)).SelectedPath = folder;
                Button(dialog, "OK").PerformClick();
            };
        }

        // Mono's file dialog: the file name is typed into its editable box, then Open.
        private static Action<Form> ChooseFile(string file) {
            return dialog => {
                dialog.Controls.OfType<ComboBox>().First(c => c.GetType() == typeof(ComboBox) && c.DropDownStyle == ComboBoxStyle.DropDown).Text = file;
                Button(dialog, "Open").PerformClick();
            };
        }

        // Puts a wrapper first on PATH that runs stubs/explorer.exe with its output kept in a file;
        // returns a reader that waits for that output.
        private Func<string> Explorer() {
            string bin = Directory.CreateDirectory(Path.Combine(Work, "bin")).FullName, output = Path.Combine(Work, "explorer.txt"), wrapper = Path.Combine(bin, "explorer.exe");
            File.WriteAllText(wrapper, "#!/bin/sh\n'" + Path.GetFullPath(Path.Combine(Beside, "../../../../stubs/explorer.exe")) + "' \"$@\" > '" + output + ".tmp' && mv '" + output + ".tmp' '" + output + "'\n");
            Process.Start("chmod", "+x " + wrapper).WaitForExit();
            Environment.SetEnvironmentVariable("PATH", bin + ":" + Environment.GetEnvironmentVariable("PATH"));
            return () => {
                for (int i = 0; i < 100 && !File.Exists(output); i++) Thread.Sleep(100);
                return File.ReadAllText(output);
            };
        }

        [Fact]
        public void StartPacksTheGivenFolderOrPrivateBesideTheProgram() {
            OwnKey();
            string detail = null;
            OnWindow(Project(), window => { }, window => { detail = Text(window, "detail"); return Packed(window); });
            Assert.Equal(Path.Combine(Work, "proj"), Path.GetDirectoryName(detail));
            Assert.True(File.Exists(detail));

            Project(Beside);
            OnWindow(null, window => { }, window => { detail = Text(window, "detail"); return Packed(window); });
            Assert.Equal(Beside.TrimEnd('/'), Path.GetDirectoryName(detail));
        }

        private static void Drop(PackWindow window, params string[] paths) {
            var data = new DataObject(DataFormats.FileDrop, paths);
            Call(Field(window, "drop"), "OnDragDrop", new DragEventArgs(data, 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy));
        }

        [Fact]
        public void DropPacksOneFolderAndRefusesMore() {
            OwnKey();
            string folder = Project(), detail = null;
            Assert.Equal(1, OnWindow(null, window => Drop(window, folder, Work), window => (detail = Text(window, "detail")) != ""));
            Assert.Contains("每次放入一个", detail);
            Assert.Equal(0, OnWindow(null, window => Drop(window, folder), Packed));
        }

        [Fact]
        public void ChosenFolderShowsModelSizeAndPathOrTheErrorInRed() {
            OwnKey();
            string folder = Project(128, "a.png", 153600 - 64), status = null, detail = null;
            OnWindow(null, window => Click(window, "choose"), window => { status = Text(window, "status"); detail = Text(window, "detail"); return Packed(window); }, ChooseFolder(folder));
            Assert.Equal("已生成 · STT-TEST · 150.2 KB", status);
            Assert.Equal(Path.Combine(Work, "proj"), Path.GetDirectoryName(detail));

            Color color = Color.Empty;
            Assert.Equal(1, OnWindow(null, window => Click(window, "choose"), window => { detail = Text(window, "detail"); color = ((Control)Field(window, "status")).ForeColor; return Text(window, "status") == "未生成下载包"; }, ChooseFolder(Work)));
            Assert.Contains("找不到 project.bin", detail);
            Assert.Equal(Color.Firebrick, color);
        }

        [Fact]
        public void RevealShowsThePackageSelected() {
            OwnKey();
            var explorer = Explorer();
            string detail = null;
            OnWindow(Project(), window => { }, window => {
                if (!Packed(window)) return false;
                detail = Text(window, "detail");
                Click(window, "reveal");
                return true;
            });
            Assert.Contains("> " + Path.GetFileName(detail) + "\n", explorer());
        }

        [Fact]
        public void ExistingKeyIsConfiguredOrItsErrorShown() {
            string key = (string)Signing.GenerateKeyPair(Work)["private_key"], line = null;
            bool keyButton = true;
            OnWindow(null, window => Click(window, "config"), window => { line = Text(window, "configState"); keyButton = ((Button)Field(window, "generateKey")).Enabled; return true; }, ChooseFile(key));
            Assert.Equal("key=" + key, File.ReadAllLines(Packer.SettingsPath)[0]);
            Assert.Equal("自有密钥已配置 · 屏需先配套该公钥", line);
            Assert.False(keyButton);

            string bad = Path.Combine(Work, "bad.pem"), detail = null;
            File.WriteAllText(bad, "-----BEGIN ENCRYPTED PRIVATE KEY-----\n");
            Assert.Equal(1, OnWindow(null, window => Click(window, "config"), window => (detail = Text(window, "detail")) != "", ChooseFile(bad)));
            Assert.Contains("未加密", detail);
            Assert.Equal("key=" + key, File.ReadAllLines(Packer.SettingsPath)[0]);
        }

        [Fact]
        public void OneClickKeySetupShowsKeyFolderAndRevealsPublicKey() {
            var explorer = Explorer();
            string detail = null, reveal = null;
            OnWindow(null, window => { Click(window, "generateKey"); Click(window, "reveal"); }, window => { detail = Text(window, "detail"); reveal = Text(window, "reveal"); return true; });
            Assert.Equal(Beside.TrimEnd('/'), Path.GetDirectoryName(detail));
            Assert.Equal("打开公钥位置", reveal);
            Assert.True(File.Exists(Packer.SettingsPath));
            Assert.Equal(detail + ":\n  ota_private.pem\n> ota_public.pem\n  使用说明.txt\n", explorer());
        }

        [Fact]
        public void ConfigurationLineShowsFirstUseOrUnusable() {
            string line = null;
            bool keyButton = false;
            Color color = Color.Empty;
            Func<PackWindow, bool> read = window => { line = Text(window, "configState"); color = ((Control)Field(window, "configState")).ForeColor; keyButton = ((Button)Field(window, "generateKey")).Enabled; return true; };
            OnWindow(null, window => { }, read);
            Assert.StartsWith("首次使用", line);
            Assert.True(keyButton);

            File.WriteAllText(Packer.SettingsPath, "key=" + Path.Combine(Work, "gone.pem") + "\n");
            OnWindow(null, window => { }, read);
            Assert.StartsWith("当前配置不可用", line);
            Assert.Equal(Color.Firebrick, color);
            Assert.False(keyButton);
        }
    }
}
