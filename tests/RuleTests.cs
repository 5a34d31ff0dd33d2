using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace IXVATO.CloudPack.Tests {
    public class RuleTests : TestBase {
        private static Exception Refusal(Action action) {
            var exception = Record.Exception(action);
            return exception is TargetInvocationException ? exception.InnerException : exception;
        }

        [Fact]
        public void ProjectProfileChecksProjectBin() {
            var profile = ProjectProfile.Read(ProjectBin("M-64", 64, 40, 80));
            Assert.Equal("M-64", profile.Model);
            Assert.Equal(64L * 1024 * 1024 / 8 - 1908736, profile.Capacity);
            Assert.Equal(14868480, ProjectProfile.Read(ProjectBin(mbits: 256)).Capacity);
            Assert.Contains("不完整或过大", Refusal(() => ProjectProfile.Read(new byte[63])).Message);
            Assert.Contains("型号信息不完整", Refusal(() => ProjectProfile.Read(ProjectBin(offset: 16))).Message);
            byte[] pastEnd = ProjectBin();
            pastEnd[16] = 33;
            Assert.Contains("型号信息不完整", Refusal(() => ProjectProfile.Read(pastEnd)).Message);
            Assert.Contains("工程型号信息不完整", Refusal(() => ProjectProfile.Read(ProjectBin(" \t"))).Message);
            Assert.Contains("Flash 容量配置无效", Refusal(() => ProjectProfile.Read(ProjectBin(mbits: 14))).Message);
        }

        [Fact]
        public void FileNamesTheScreenCannotTakeAreRefused() {
            var check = typeof(Packer).GetMethod("CheckPath", BindingFlags.NonPublic | BindingFlags.Static);
            check.Invoke(null, new object[] { "img/a-b_c.1.png" });
            foreach (string name in new[] { "a b.png", new string('a', 161), "1/2/3/4/5/6/7/8/9", "img//a.png", "a.", "img/LPT1.a.b" })
                Assert.Contains("文件名不受屏支持", Refusal(() => check.Invoke(null, new object[] { name })).Message);
        }

        [Fact]
        public void CapacityFileCountAndNamesLimitThePack() {
            OwnKey();
            // 18 Mbit leaves 450560 bytes: a 460000-byte file is over it, and a 100000-byte file
            // is over it once the file system's overhead is counted.
            Assert.Contains("文件已超过", Refusal(() => Packer.Build(Project(Path.Combine(Work, "a"), 18, "big.bin", 460000))).Message);
            Assert.Contains("含文件系统开销", Refusal(() => Packer.Build(Project(Path.Combine(Work, "b"), 18, "mid.bin", 100000))).Message);
            Assert.Equal(true, Packer.Build(Project(Path.Combine(Work, "c"), 18, "small.bin", 10000))["ok"]);

            string many = Project(Path.Combine(Work, "d"));
            for (int i = 0; i < 4096; i++) File.WriteAllBytes(Path.Combine(many, i + ".bin"), new byte[0]);
            Assert.Contains("4096", Refusal(() => Packer.Build(many)).Message);
            Assert.Contains("重名", Refusal(() => Packer.Build(Project(Path.Combine(Work, "e"), 128, "a.png", 1, "A.png", 1))).Message);
            Assert.Contains("下载包", Refusal(() => Packer.Build(Project(Path.Combine(Work, "f"), 128, "old.sttpkg", 1))).Message);
        }

        [Fact]
        public void KeysMustBeEd25519WithAWellFormedPublicKey() {
            string bad = Path.Combine(Work, "bad.pem");
            File.WriteAllText(bad, "-----BEGIN PRIVATE KEY-----\nAAAA\n-----END PRIVATE KEY-----\n");
            Assert.Contains("Ed25519", Refusal(() => Packer.ConfigureKey(bad)).Message);
            Assert.False(File.Exists(Packer.SettingsPath));

            string key = OwnKey();
            File.WriteAllText(Packer.SettingsPath, "key=" + key + "\npublic=12AB\n");
            Assert.Contains("公钥配置无效", Refusal(() => Packer.ExpectedPublicKey()).Message);
        }

        [Fact]
        public void KeysBesideAProgramInsideAProjectGoOutsideItsOutermostRoot() {
            string folder = Project(128, "tool/x", 0);
            Assert.Equal(Path.Combine(Work, "proj"), Signing.AutomaticKeyDirectory(Path.Combine(folder, "tool")));
        }
    }
}
