/*
 * Provides a fixed-size Windows Forms window and a command-line entry point that both turn a
 * compiled private folder into a signed download package through the Packer and Signing helpers.
 * The window starts a pack from a drag-drop, a folder dialog, a launch argument or a private
 * folder beside the executable, runs it on a background worker, and reports the returned
 * dictionary's output path, model and size. A shared busy flag locks out new packs, key changes
 * and closing until the worker completes. Key setup and import go through Packer, after which
 * RefreshConfig re-tests signing to decide the button and status state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace IXVATO.CloudPack {
    internal sealed class PackWindow : Form {
        private readonly Label drop = new Label();
        private readonly Label status = new Label();
        private readonly Label detail = new Label();
        private readonly Label configState = new Label();
        private readonly Label keyHint = new Label();
        private readonly Button choose = new Button();
        private readonly Button reveal = new Button();
        private readonly Button config = new Button();
        private readonly Button generateKey = new Button();
        private readonly ProgressBar progress = new ProgressBar();
        /// <summary>
        /// Set by BeginPack and cleared only in the worker's completion handler; guards drag, drop,
        /// key generation and closing while a pack runs.
        /// </summary>
        private bool busy;
        /// <summary>
        /// Path the reveal button selects in Explorer: the last package produced, or the new public
        /// key file after GenerateKeys.
        /// </summary>
        private string generated;

        public PackWindow(string initial) {
            Text = "IXVATO 云端工程打包";
            Font = new Font("Microsoft YaHei UI", 10f);
            ClientSize = new Size(630, 495);
            // Pinning both bounds to the current size keeps the window from being resized.
            MinimumSize = MaximumSize = Size;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(246, 248, 251);
            AutoScaleMode = AutoScaleMode.Dpi;

            var title = new Label { Text = "云端工程打包", Font = new Font(Font.FontFamily, 19f, FontStyle.Bold), Location = new Point(26, 22), Size = new Size(560, 40) };
            var caption = new Label { Text = "我们的 4G 屏 · 不限型号 · 自动读取工程配置", ForeColor = Color.DimGray, Location = new Point(28, 68), Size = new Size(570, 26) };
            drop.Text = "把 private 文件夹拖到这里\n自动生成 .sttpkg 下载包";
            drop.Font = new Font(Font.FontFamily, 14f);
            drop.TextAlign = ContentAlignment.MiddleCenter;
            drop.Location = new Point(28, 108);
            drop.Size = new Size(574, 106);
            drop.BackColor = Color.FromArgb(229, 240, 252);
            drop.ForeColor = Color.FromArgb(28, 82, 137);
            drop.AllowDrop = true;
            drop.BorderStyle = BorderStyle.FixedSingle;
            // The effect stays None while busy or for non-file data, so DragDrop never fires in
            // those cases.
            drop.DragEnter += (sender, e) => { if (!busy && e.Data.GetDataPresent(DataFormats.FileDrop)) e.Effect = DragDropEffects.Copy; };
            drop.DragDrop += (sender, e) => {
                var paths = (string[])e.Data.GetData(DataFormats.FileDrop);
                // Several items dropped at once are rejected rather than packing only the first.
                if (paths.Length != 1) { ShowError("每次放入一个 private 文件夹。"); return; }
                BeginPack(paths[0]);
            };

            choose.Text = "选择 private 文件夹";
            choose.Location = new Point(28, 230);
            choose.Size = new Size(220, 38);
            choose.Click += (sender, e) => {
                using (var dialog = new FolderBrowserDialog {
                         Description = "选择编译后含 project.bin 的 private 文件夹，也可选择本次编译的 Debug\\tmp。",
                         ShowNewFolderButton = false
                     }) {
                    if (dialog.ShowDialog(this) == DialogResult.OK) BeginPack(dialog.SelectedPath);
                }
            };

            reveal.Text = "打开生成位置";
            reveal.Location = new Point(414, 230);
            reveal.Size = new Size(188, 38);
            reveal.Enabled = false;
            // The path is wrapped in quotes so Explorer's /select argument survives spaces in it.
            reveal.Click += (sender, e) => { if (generated != null) Process.Start("explorer.exe", "/select,\"" + generated + "\""); };

            progress.Location = new Point(28, 281);
            progress.Size = new Size(574, 4);
            progress.Visible = false;
            status.Text = "无需填写版本号，生成的文件在 private 旁边。";
            status.Location = new Point(28, 294);
            status.Size = new Size(574, 27);
            detail.Location = new Point(28, 326);
            detail.Size = new Size(574, 25);
            detail.AutoEllipsis = true;
            detail.ForeColor = Color.DimGray;
            configState.Location = new Point(28, 368);
            configState.Size = new Size(574, 25);
            configState.ForeColor = Color.DimGray;
            configState.Font = new Font(Font.FontFamily, 9f);

            config.Text = "使用已有私钥";
            config.Location = new Point(180, 401);
            config.Size = new Size(136, 36);
            config.Click += (sender, e) => {
                using (var dialog = new OpenFileDialog {
                         Title = "导入与屏固件匹配的签名私钥",
                         Filter = "配套签名文件 (*.pem)|*.pem",
                         CheckFileExists = true
                     }) {
                    if (dialog.ShowDialog(this) == DialogResult.OK) {
                        try {
                            // A failed import is reported through ShowError and leaves the
                            // previous configuration label as it was, since RefreshConfig only
                            // runs on success.
                            Packer.ConfigureKey(dialog.FileName);
                            RefreshConfig();
                            status.ForeColor = Color.FromArgb(25, 122, 83);
                            status.Text = "私钥配置完成，放入 private 即可生成。";
                            detail.Text = "";
                        } catch (Exception ex) { ShowError(ex.Message); }
                    }
                }
            };

            generateKey.Text = "一键配置密钥";
            generateKey.Location = new Point(28, 401);
            generateKey.Size = new Size(136, 36);
            generateKey.Click += (sender, e) => GenerateKeys();
            keyHint.Text = "首次自动生成、保存并配置；自有公钥需先配套屏固件。";
            keyHint.Location = new Point(28, 451);
            keyHint.Size = new Size(574, 30);
            keyHint.ForeColor = Color.DimGray;
            keyHint.Font = new Font(Font.FontFamily, 9f);

            Controls.AddRange(new Control[] { title, caption, drop, choose, reveal, progress, status, detail, configState, generateKey, config, keyHint });
            RefreshConfig();
            // Closing is refused while a pack is running so the background worker is not cut off.
            FormClosing += (sender, e) => { if (busy) e.Cancel = true; };
            Shown += (sender, e) => {
                // A launch argument takes priority; otherwise a private folder beside the
                // executable is packed automatically, and if neither exists the window just waits.
                if (!string.IsNullOrWhiteSpace(initial)) { BeginPack(initial); return; }
                var app = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "private");
                if (Directory.Exists(app)) BeginPack(app);
            };
        }

        /// <summary>
        /// Resets the label to the first-use hint and, when a settings file exists, proves the
        /// configuration by signing a short fixed payload with the stored key against the expected
        /// public key. Any exception from that test marks the configuration unusable. In every
        /// configured case, working or broken, the key-generation button stays disabled, leaving
        /// the import button as the path to change keys.
        /// </summary>
        private void RefreshConfig() {
            configState.ForeColor = Color.DimGray;
            configState.Text = "首次使用点击“一键配置密钥”，之后直接拖入 private。";
            generateKey.Text = "一键配置密钥";
            generateKey.Enabled = !busy;
            if (!File.Exists(Packer.SettingsPath)) return;
            try {
                var expected = Packer.ExpectedPublicKey();
                Signing.Sign(new byte[] { 83, 84, 84 }, Packer.KeyPath(), expected);
                // The built-in public key only chooses between the two ready messages.
                configState.Text = expected == Signing.DefaultPublicKey ? "签名配置已就绪 · 自动检查容量 · 不压缩" : "自有密钥已配置 · 屏需先配套该公钥";
                generateKey.Text = "密钥已配置";
                generateKey.Enabled = false;
            } catch {
                configState.ForeColor = Color.Firebrick;
                configState.Text = "当前配置不可用，请点击“使用已有私钥”修复。";
                generateKey.Enabled = false;
            }
        }

        private void GenerateKeys() {
            // Only when keys were newly created (reused is false) does the reveal button switch to
            // pointing at the public key file and its directory.
            if (busy) return;
            try {
                var result = Packer.SetupKeys();
                RefreshConfig();
                if (!(bool)result["reused"]) {
                    generated = (string)result["public_key"];
                    reveal.Text = "打开公钥位置";
                    reveal.Enabled = true;
                    detail.Text = (string)result["directory"];
                }
                status.ForeColor = Color.FromArgb(25, 122, 83);
                status.Text = "密钥已配置，可直接拖入 private 打包。";
            } catch (Exception ex) { MessageBox.Show(this, ex.Message, "密钥配置提示", MessageBoxButtons.OK, MessageBoxIcon.Information); }
        }

        private void ShowError(string text) {
            status.ForeColor = Color.Firebrick;
            status.Text = "未生成下载包";
            detail.Text = text;
            MessageBox.Show(this, text, "打包提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void BeginPack(string source) {
            if (busy) return;
            busy = true;
            generated = null;
            // All buttons are disabled for the run; reveal stays disabled after a failure because
            // only the success branch re-enables it.
            choose.Enabled = config.Enabled = generateKey.Enabled = reveal.Enabled = false;
            reveal.Text = "打开生成位置";
            status.ForeColor = Color.FromArgb(28, 82, 137);
            status.Text = "正在检查并打包…";
            detail.Text = source;
            progress.Visible = true;
            progress.Style = ProgressBarStyle.Marquee;
            var worker = new System.ComponentModel.BackgroundWorker();
            // The window always builds with no explicit output, version 0 and no explicit key,
            // leaving those choices to Packer.Build.
            worker.DoWork += (sender, e) => { e.Result = Packer.Build(source, null, 0UL, null); };
            // The completion handler runs on the UI thread, so it can touch the controls directly.
            // busy is cleared before RefreshConfig so that method can re-enable key generation
            // when the configuration allows it.
            worker.RunWorkerCompleted += (sender, e) => {
                busy = false;
                choose.Enabled = config.Enabled = true;
                RefreshConfig();
                progress.Visible = false;
                // An exception thrown by Packer.Build inside DoWork arrives here as e.Error
                // instead of crashing the window.
                if (e.Error != null) ShowError(e.Error.Message);
                else {
                    var done = (Dictionary<string, object>)e.Result;
                    generated = (string)done["output"];
                    reveal.Enabled = true;
                    status.ForeColor = Color.FromArgb(25, 122, 83);
                    // The size is shown in kilobytes to one decimal, e.g. 1536 bytes gives 1536 /
                    // 1024 = 1.5, shown as "1.5 KB".
                    status.Text = "已生成 · " + done["model"] + " · " + (((long)done["bytes"]) / 1024d).ToString("F1") + " KB";
                    detail.Text = generated;
                }
                worker.Dispose();
            };
            worker.RunWorkerAsync();
        }
    }

    internal static class Program {
        [STAThread]
        private static int Main(string[] args) {
            // Any of the three command words switches to headless mode; anything else opens the
            // window with the first argument as the folder to pack.
            if (args.Length > 0 && (args[0] == "--pack" || args[0] == "--generate-keys" || args[0] == "--setup-keys")) {
                string report = null;
                var options = new Dictionary<string, string>();
                Dictionary<string, object> result;
                try {
                    // Arguments are read as flag/value pairs, so the command word's own value
                    // lands under its name, e.g. "--pack C:\p --version 3" gives options["--pack"]
                    // = "C:\p" and options["--version"] = "3". An odd count throws on args[i + 1]
                    // and a repeated flag throws in Add; both become an error result.
                    for (int i = 0; i < args.Length; i += 2) options.Add(args[i], args[i + 1]);
                    options.TryGetValue("--report", out report);
                    string output; options.TryGetValue("--output", out output);
                    string key; options.TryGetValue("--key", out key);
                    string version; options.TryGetValue("--version", out version);
                    // A version that UInt64.Parse rejects also falls into the catch below; an
                    // absent version is passed as 0.
                    result = args[0] == "--setup-keys" ? Packer.SetupKeys()
                        : args[0] == "--generate-keys" ? Signing.GenerateKeyPair(options["--generate-keys"])
                        : Packer.Build(options["--pack"], output, version == null ? 0UL : UInt64.Parse(version), key);
                } catch (Exception exception) {
                    result = new Dictionary<string, object> { { "ok", false }, { "error", exception.Message } };
                }
                // The report is JSON written as UTF-8 without a byte-order mark and is only
                // produced when --report was given; the exit code is 0 when ok is true and 1
                // otherwise.
                if (report != null) File.WriteAllText(report, new JavaScriptSerializer().Serialize(result), new UTF8Encoding(false));
                return (bool)result["ok"] ? 0 : 1;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Reached with no arguments or an unrecognised first argument, which PackWindow then
            // treats as a source folder path.
            Application.Run(new PackWindow(args.Length == 0 ? null : args[0]));
            return 0;
        }
    }
}
