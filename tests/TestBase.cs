using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

namespace IXVATO.CloudPack.Tests {
    // Each test starts and ends with no settings, key folders or private folder beside the program.
    public abstract class TestBase : IDisposable {
        protected static readonly string Beside = AppDomain.CurrentDomain.BaseDirectory;
        protected readonly string Work = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "cloudpack-" + Guid.NewGuid().ToString("N"))).FullName;

        protected TestBase() { Clean(); }

        public void Dispose() { Clean(); Directory.Delete(Work, true); }

        private static void Clean() {
            File.Delete(Packer.SettingsPath);
            foreach (var folder in Directory.GetDirectories(Beside, "OTA签名密钥_*").Concat(Directory.GetDirectories(Beside, "private"))) Directory.Delete(folder, true);
        }

        // project.bin as compiled: the model block's offset at byte 16, the model name there and the
        // Mbit count 30 bytes further.
        protected static byte[] ProjectBin(string model = "STT-TEST", int mbits = 128, int offset = 32, int length = 64) {
            var data = new byte[length];
            BitConverter.GetBytes(offset).CopyTo(data, 16);
            Encoding.ASCII.GetBytes(model).CopyTo(data, offset);
            BitConverter.GetBytes((ushort)mbits).CopyTo(data, offset + 30);
            return data;
        }

        // Makes <parent>/private with project.bin and the given files (name, size); returns private.
        protected static string Project(string parent, int mbits = 128, params object[] files) {
            string folder = Directory.CreateDirectory(Path.Combine(parent, "private")).FullName;
            File.WriteAllBytes(Path.Combine(folder, "project.bin"), ProjectBin(mbits: mbits));
            for (int i = 0; i < files.Length; i += 2) {
                string path = Path.Combine(folder, (string)files[i]);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllBytes(path, new byte[(int)files[i + 1]]);
            }
            return folder;
        }

        protected string Project(int mbits = 128, params object[] files) { return Project(Path.Combine(Work, "proj"), mbits, files); }

        // Generates a key pair in Work and configures it as 使用已有私钥 does.
        protected string OwnKey() {
            string key = (string)Signing.GenerateKeyPair(Work)["private_key"];
            Packer.ConfigureKey(key);
            return key;
        }

        // Runs the program headless with --report and checks the exit code against "ok".
        protected Dictionary<string, object> Run(params string[] args) {
            string report = Path.Combine(Work, "report.json");
            var main = typeof(Signing).Assembly.GetType("IXVATO.CloudPack.Program").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            int code = (int)main.Invoke(null, new object[] { args.Concat(new[] { "--report", report }).ToArray() });
            var result = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(report, new UTF8Encoding(false, true)));
            Assert.Equal((bool)result["ok"] ? 0 : 1, code);
            return result;
        }

        protected string Error(params string[] args) {
            var result = Run(args);
            Assert.False((bool)result["ok"]);
            return (string)result["error"];
        }

        internal static object Field(PackWindow window, string name) {
            return typeof(PackWindow).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(window);
        }

        protected static object Call(object target, string name, params object[] args) {
            return target.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, args);
        }

        // Mono's Windows Forms hands BackgroundWorker's completion to the first thread that made a
        // control, so every window of the tests runs on one STA thread.
        private static readonly BlockingCollection<Action> WindowThread = StartWindowThread();

        private static BlockingCollection<Action> StartWindowThread() {
            var queue = new BlockingCollection<Action>();
            var thread = new Thread(() => { foreach (var work in queue.GetConsumingEnumerable()) work(); }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return queue;
        }

        // Runs a window on that thread: once shown, act runs; the first dialog it opens gets answer,
        // later message boxes are counted and closed, and the window closes when done holds. Returns
        // the number of message boxes.
        internal static int OnWindow(string initial, Action<PackWindow> act, Func<PackWindow, bool> done, Action<Form> answer = null) {
            Exception error = null;
            int boxes = 0;
            var finished = new ManualResetEventSlim();
            WindowThread.Add(() => {
                try {
                    var window = new PackWindow(initial);
                    var timer = new System.Windows.Forms.Timer { Interval = 100 };
                    timer.Tick += (sender, e) => {
                        var open = Application.OpenForms.Cast<Form>().Where(f => f != window).ToList();
                        foreach (var box in open) {
                            if (answer != null) { answer(box); answer = null; }
                            else { boxes++; box.Close(); }
                        }
                        // The window closes on a later tick than its message box, once the box's loop has ended.
                        if (open.Count == 0 && !(bool)Field(window, "busy") && done(window)) { timer.Stop(); window.Close(); }
                    };
                    window.Shown += (sender, e) => { timer.Start(); act(window); };
                    Application.Run(window);
                } catch (Exception exception) { error = exception; } finally { finished.Set(); }
            });
            Assert.True(finished.Wait(60000), "the window did not finish");
            if (error != null) throw error;
            return boxes;
        }
    }
}
