using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace IXVATO.CloudPack.Tests {
    public class HeadlessTests : TestBase {
        [Fact]
        public void PackMakesSignedPackageBesidePrivate() {
            OwnKey();
            string folder = Project(128, "img/a.png", 5000);
            var result = Run("--pack", Path.GetDirectoryName(folder));
            string output = (string)result["output"];
            Assert.Equal(Path.GetDirectoryName(folder), Path.GetDirectoryName(output));
            Assert.Matches(@"Project_\d{8}_\d{6}_\d{3}\.sttpkg$", output);
            Assert.Equal("STT-TEST", result["model"]);
            Assert.Equal(128, result["flash_mbits"]);
            Assert.Equal(2, result["files"]);
            byte[] package = File.ReadAllBytes(output);
            Assert.Equal("STTPRJ3\0", Encoding.ASCII.GetString(package, 0, 8));
            Assert.Equal(Convert.ToInt64(result["bytes"]), package.Length);

            string chosen = Path.Combine(Work, "chosen.sttpkg");
            Run("--pack", folder, "--output", chosen, "--version", "7");
            Assert.Equal(7UL, BitConverter.ToUInt64(File.ReadAllBytes(chosen), 40));
        }

        [Fact]
        public void PackRefusals() {
            string folder = Project();
            Assert.Contains("尚未配置签名私钥", Error("--pack", folder));
            OwnKey();
            Assert.Contains("private 文件夹外", Error("--pack", folder, "--output", Path.Combine(folder, "x.sttpkg")));
            string existing = Path.Combine(Work, "existing.sttpkg");
            File.WriteAllText(existing, "old");
            Assert.Contains("输出文件已存在", Error("--pack", folder, "--output", existing));
            Assert.Equal("old", File.ReadAllText(existing));
            string other = (string)Signing.GenerateKeyPair(Work)["private_key"];
            Assert.Contains("不匹配", Error("--pack", folder, "--key", other));
            Assert.Equal(new[] { existing }, Directory.GetFiles(Work, "*.sttpkg", SearchOption.AllDirectories));
        }

        [Fact]
        public void GenerateKeysMakesKeyFolderOutsideProjects() {
            string directory = (string)Run("--generate-keys", Work)["directory"];
            Assert.Equal(Work, Path.GetDirectoryName(directory));
            Assert.Matches(@"OTA签名密钥_\d{8}_\d{6}_[0-9a-f]{8}$", directory);
            Assert.Equal(new[] { "ota_private.pem", "ota_public.pem", "使用说明.txt" }, Directory.GetFiles(directory).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
            Assert.Contains("BEGIN PRIVATE KEY", File.ReadAllText(Path.Combine(directory, "ota_private.pem")));

            Assert.Contains("已存在", Error("--generate-keys", Path.Combine(Work, "missing")));
            Assert.Contains("工程目录内", Error("--generate-keys", Project()));
        }

        [Fact]
        public void SetupKeysConfiguresBesideProgramThenReuses() {
            var first = Run("--setup-keys", "x");
            Assert.False((bool)first["reused"]);
            Assert.Equal(Beside.TrimEnd('/'), Path.GetDirectoryName((string)first["directory"]));
            var settings = File.ReadAllLines(Packer.SettingsPath);
            Assert.Equal("key=" + first["private_key"], settings[0]);
            Assert.Matches("^public=[0-9A-F]{64}$", settings[1]);
            Assert.True((bool)Run("--setup-keys", "x")["reused"]);
            Assert.Single(Directory.GetDirectories(Beside, "OTA签名密钥_*"));
        }
    }
}
