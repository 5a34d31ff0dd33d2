/*
 * Builds a signed .sttpkg package from a compiled project folder, and manages the signing-key
 * settings kept in pack-settings.ini beside the executable. Build reads project.bin into a
 * ProjectProfile that supplies the capacity limit. Scan then collects and validates every file,
 * and Build sorts them, checks the space needed, writes a header plus index, signs it through
 * Signing.Sign, and writes header, signature and file data to a temp file before renaming it.
 * ConfigureKey writes the key= and public= settings lines. KeyPath and ExpectedPublicKey read them
 * back, and SetupKeys either reuses existing settings or generates and configures a new key pair.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace IXVATO.CloudPack
{
    static class Packer
    {
        /// <summary>
        /// Used when the settings file has no public= line, and compared against to report whether
        /// matching firmware is required.
        /// </summary>
        const string DefaultPublicKey = Signing.DefaultPublicKey;
        public static string SettingsPath { get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "pack-settings.ini"); } }
        /// <summary>
        /// Returns the value of the first key= line, or null when the file or line is missing; a
        /// relative value such as "keys/a.pem" is resolved against the base directory.
        /// </summary>
        public static string KeyPath()
        {
            if (!File.Exists(SettingsPath)) return null;
            string line = File.ReadAllLines(SettingsPath, Encoding.UTF8).FirstOrDefault(s => s.StartsWith("key=", StringComparison.Ordinal));
            if (line == null) return null;
            string p = line.Substring(4).Trim();
            return Path.IsPathRooted(p) ? p : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, p);
        }
        public static string ExpectedPublicKey()
        {
            if (!File.Exists(SettingsPath)) return DefaultPublicKey;
            string line = File.ReadAllLines(SettingsPath, Encoding.UTF8).FirstOrDefault(s => s.StartsWith("public=", StringComparison.Ordinal));
            if (line == null) return DefaultPublicKey;
            string value = line.Substring(7).Trim().ToUpperInvariant();
            // A present but malformed value throws instead of falling back to the default: it must
            // be exactly 64 hex digits after upper-casing.
            if (!Regex.IsMatch(value, "\\A[0-9A-F]{64}\\z")) throw new InvalidOperationException("公钥配置无效，请重新选择已有私钥。");
            return value;
        }
        /// <summary>
        /// Reads the public key first, so a bad key throws before anything is written; the whole
        /// settings file is then rewritten with just the two lines, via a flushed unique temp file
        /// that is swapped in, so readers never see a half-written file.
        /// </summary>
        public static void ConfigureKey(string path)
        {
            path = Path.GetFullPath(path);
            string publicKey = Signing.ReadPublicKey(path);
            string temp = SettingsPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (var fs = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    byte[] bytes = new UTF8Encoding(false).GetBytes("key=" + path + Environment.NewLine + "public=" + publicKey + Environment.NewLine);
                    fs.Write(bytes, 0, bytes.Length);
                    fs.Flush(true);
                }
                // File.Replace requires an existing destination and File.Move requires none, hence
                // the branch.
                if (File.Exists(SettingsPath)) File.Replace(temp, SettingsPath, null);
                else File.Move(temp, SettingsPath);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
        public static Dictionary<string, object> SetupKeys()
        {
            if (File.Exists(SettingsPath))
            {
                // Signs a three-byte test message with the configured key and expected public key
                // and discards the signature; the call is made only to exercise the configured key
                // pair before reporting it as reused.
                Signing.Sign(new byte[] { 83, 84, 84 }, KeyPath(), ExpectedPublicKey());
                return new Dictionary<string, object> { { "ok", true }, { "configured", true }, { "reused", true }, { "requires_matching_firmware", ExpectedPublicKey() != DefaultPublicKey } };
            }
            var result = Signing.GenerateKeyPair(Signing.AutomaticKeyDirectory(AppDomain.CurrentDomain.BaseDirectory));
            // If configuring the new key fails, the generated files and their folder are removed
            // on a best-effort basis (the non-recursive delete leaves a non-empty folder), and the
            // original exception is rethrown.
            try { ConfigureKey((string)result["private_key"]); }
            catch
            {
                string folder = (string)result["directory"];
                foreach (string name in new[] { "ota_private.pem", "ota_public.pem", "使用说明.txt" }) { try { File.Delete(Path.Combine(folder, name)); } catch { } }
                try { Directory.Delete(folder, false); } catch { }
                throw;
            }
            result["configured"] = true;
            result["reused"] = false;
            return result;
        }
        static byte[] Hash(byte[] data) { using (var sha = SHA256.Create()) return sha.ComputeHash(data); }
        /// <summary>
        /// Limits a whole relative name to 160 characters, 8 segments and ASCII letters, digits, _
        /// . - /; each segment must be non-empty, not "." or "..", not end in a dot, and its part
        /// before the first dot must not be a reserved device name, so "nul.txt" or "COM1.bin" are
        /// rejected.
        /// </summary>
        static void CheckPath(string name)
        {
            var parts = name.Split(new[] { '/' });
            if (name.Length > 160 || parts.Length > 8 || !Regex.IsMatch(name, "\\A[A-Za-z0-9_.\\-/]+\\z")) throw new InvalidOperationException("文件名不受屏支持：" + name + "。请使用英文、数字、下划线或短横线。");
            foreach (string part in parts)
            {
                string noext = part.Split(new[] { '.' })[0].ToLowerInvariant();
                if (part.Length == 0 || part == "." || part == ".." || part.EndsWith(".") || Regex.IsMatch(noext, "\\A(con|nul|aux|prn|com[0-9]|lpt[0-9])\\z")) throw new InvalidOperationException("文件名不受屏支持：" + name);
            }
        }
        /// <summary>
        /// Walks depth-first, building names like "dir/sub/file" through prefix; total carries the
        /// running byte count across recursive calls and is checked against capacity as each file
        /// is added.
        /// </summary>
        static void Scan(string folder, string prefix, List<Entry> files, ref long total, ProjectProfile profile)
        {
            if ((File.GetAttributes(folder) & FileAttributes.ReparsePoint) != 0) throw new InvalidOperationException("不能打包链接目录：" + folder);
            foreach (string path in Directory.EnumerateFileSystemEntries(folder))
            {
                FileAttributes attrs = File.GetAttributes(path);
                string name = prefix + Path.GetFileName(path);
                if ((attrs & FileAttributes.ReparsePoint) != 0) throw new InvalidOperationException("不能打包链接文件：" + name);
                CheckPath(name);
                if ((attrs & FileAttributes.Directory) != 0) Scan(path, name + "/", files, ref total, profile);
                else
                {
                    // A package left inside the folder would otherwise be packed into the next
                    // package.
                    if (name.EndsWith(".sttpkg", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("private 中含有下载包：" + name + "。请将下载包移到 private 外。");
                    long len = new FileInfo(path).Length; total += len;
                    // This check counts raw bytes only; Build later checks an estimate that
                    // includes file-system overhead.
                    if (total > profile.Capacity) throw new InvalidOperationException("工程容量不足：文件已超过 " + profile.Model + " 的容量上限，请减少资源后重试。");
                    files.Add(new Entry { Name = name, Path = path, Length = len });
                    if (files.Count > 4096) throw new InvalidOperationException("工程文件超过 4096 个，请减少文件后重试。");
                }
            }
        }
        public static Dictionary<string, object> Build(string input, string output = null, ulong version = 0, string key = null)
        {
            string folder = Path.GetFullPath(input).TrimEnd(Path.DirectorySeparatorChar);
            if (!Directory.Exists(folder)) throw new InvalidOperationException("请放入编译后的 private 文件夹。");
            // Accepts either the folder holding project.bin or its parent containing a private
            // subfolder.
            if (!File.Exists(Path.Combine(folder, "project.bin")) && Directory.Exists(Path.Combine(folder, "private"))) folder = Path.Combine(folder, "private");
            if (!File.Exists(Path.Combine(folder, "project.bin"))) throw new InvalidOperationException("找不到 project.bin。请先在 ApusTAI 编译，再放入生成的 private 文件夹；也可以选择本次编译的 Debug\\tmp。");
            string projectPath = Path.Combine(folder, "project.bin");
            // Size is checked before reading so an oversized file is never loaded.
            if (new FileInfo(projectPath).Length > 4194304L) throw new InvalidOperationException("project.bin 过大，请重新编译工程。");
            byte[] project = File.ReadAllBytes(projectPath);
            ProjectProfile profile = ProjectProfile.Read(project);
            long total = 0;
            var files = new List<Entry>();
            Scan(folder, "", files, ref total, profile);
            // Sorting by ordinal case-insensitive order fixes the index and data order and puts
            // case-only duplicates next to each other; the HashSet then rejects them.
            files.Sort((a, b) => StringComparer.OrdinalIgnoreCase.Compare(a.Name, b.Name));
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var file in files) { if (!names.Add(file.Name)) throw new InvalidOperationException("存在重名文件：" + file.Name); if (file.Name == "project.bin" && (file.Length < 32 || file.Length > 4194304L)) throw new InvalidOperationException("project.bin 不完整或过大，请重新编译工程。"); }
            // The set lookup ignores case but the Any check does not, so a file stored as
            // "Project.bin" passes the earlier existence check yet fails here.
            if (!names.Contains("project.bin") || !files.Any(f => f.Name == "project.bin")) throw new InvalidOperationException("project.bin 文件名大小写不正确。");
            const uint indexFlags = 2u;
            // Each index entry is 42 bytes (UInt16 name length, UInt64 size, 32-byte SHA-256) plus
            // the ASCII name, matching the index loop below; for "a.bin" and "project.bin" this
            // gives 152 + 47 + 53 = 252. Checked arithmetic throws on overflow.
            int indexLength = checked(152 + files.Sum(f => checked(42 + f.Name.Length)));
            if (indexLength > 256 * 1024) throw new InvalidOperationException("文件清单超过 256 KiB，请减少文件。");
            // The estimate is 320 KiB fixed, twice the index, and each file rounded up to
            // 4096-byte blocks plus two more blocks; a 5000-byte file counts as (2 + 1 + 2) × 4096
            // = 20480 bytes.
            long estimatedRequired = 320 * 1024 + 2 * indexLength + files.Sum(f => ((f.Length + 4095L) / 4096L + 2L) * 4096L);
            if (estimatedRequired > profile.Capacity) throw new InvalidOperationException("工程容量不足：含文件系统开销约需 " + (estimatedRequired / 1048576.0).ToString("F2") + " MiB，" + profile.Model + " 上限 " + (profile.Capacity / 1048576.0).ToString("F2") + " MiB。");
            // A 17-digit UTC timestamp such as yyyyMMddHHmmssfff fits in a ulong.
            if (version == 0) version = ulong.Parse(DateTime.UtcNow.ToString("yyyyMMddHHmmssfff", CultureInfo.InvariantCulture));
            if (output == null)
            {
                string parent = Directory.GetParent(folder).FullName;
                output = Path.Combine(parent, "Project_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") + ".sttpkg");
                // On a name clash, falls back to a name built from the version and eight hex
                // digits of a GUID.
                if (File.Exists(output)) output = Path.Combine(parent, "Project_" + version + "_" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".sttpkg");
            }
            output = Path.GetFullPath(output);
            // The package must stay outside the scanned folder, or Scan would reject the folder on
            // its next run.
            if (!output.EndsWith(".sttpkg", StringComparison.OrdinalIgnoreCase) || output.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("下载包必须保存到 private 文件夹外，后缀为 .sttpkg。");
            // An existing file is never overwritten, including one named explicitly by the caller.
            if (File.Exists(output)) throw new InvalidOperationException("输出文件已存在，已保留原文件。请使用新的文件名。");
            using (var sha = SHA256.Create())
            using (var body = new MemoryStream())
            using (var w = new BinaryWriter(body, Encoding.ASCII))
            {
                foreach (var file in files)
                {
                    using (var fs = new FileStream(file.Path, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        // The length is compared with the one recorded by Scan, so a file changed
                        // since scanning is rejected; Read may return fewer bytes, hence the loop.
                        if (fs.Length != file.Length) throw new IOException("工程文件正在变化，请编译完成后再打包：" + file.Name);
                        file.Data = new byte[(int)file.Length];
                        int offset = 0;
                        while (offset < file.Data.Length)
                        {
                            int n = fs.Read(file.Data, offset, file.Data.Length - offset);
                            if (n == 0) throw new IOException("工程文件读取不完整：" + file.Name);
                            offset += n;
                        }
                    }
                    // project.bin must still match the bytes the profile was read from.
                    if (file.Name == "project.bin" && !file.Data.SequenceEqual(project)) throw new IOException("工程文件正在变化，请编译完成后再打包。");
                    // One SHA-256 runs over all file data in sorted order; its final value is
                    // stored at the end of the header.
                    sha.TransformBlock(file.Data, 0, file.Data.Length, null, 0);
                }
                sha.TransformFinalBlock(new byte[0], 0, 0);
                w.Write(Encoding.ASCII.GetBytes("STTPRJ3\0"));
                w.Write((UInt32)indexLength); w.Write((UInt16)1); w.Write((UInt16)3); w.Write(0x53545401u); w.Write(1u); w.Write(1u); w.Write((UInt32)files.Count); w.Write(total); w.Write(version); w.Write(indexFlags); w.Write(0u); w.Write(sha.Hash);
                foreach (var file in files) { w.Write((UInt16)file.Name.Length); w.Write((UInt64)file.Data.Length); w.Write(Hash(file.Data)); w.Write(Encoding.ASCII.GetBytes(file.Name)); }
                w.Flush(); byte[] head = body.ToArray();
                // The signature covers only the header and index; file data is bound through the
                // overall hash and the per-file hashes. An explicit key is expected to pair with
                // the default public key, not the configured one.
                byte[] signature = Signing.Sign(head, key ?? KeyPath(), key == null ? ExpectedPublicKey() : DefaultPublicKey);
                // The temp file lives in the output directory, so the final move renames it into
                // place.
                string temp = Path.Combine(Path.GetDirectoryName(output), ".ixvato-pack-" + Guid.NewGuid().ToString("N") + ".tmp");
                try
                {
                    using (var outFs = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        outFs.Write(head, 0, head.Length); outFs.Write(signature, 0, signature.Length);
                        foreach (var file in files) outFs.Write(file.Data, 0, file.Data.Length);
                        outFs.Flush(true);
                    }
                    string hash;
                    // The lowercase hex SHA-256 of the whole written file is returned to the
                    // caller.
                    using (var hashAlgorithm = SHA256.Create()) using (var verifyFs = File.OpenRead(temp)) hash = BitConverter.ToString(hashAlgorithm.ComputeHash(verifyFs)).Replace("-", "").ToLowerInvariant();
                    File.Move(temp, output);
                    // The bytes value counts file data plus the index but not the signature.
                    return new Dictionary<string, object> { { "ok", true }, { "output", output }, { "version", version.ToString() }, { "files", files.Count }, { "bytes", total + indexLength }, { "estimated_required_bytes", estimatedRequired }, { "model_capacity_bytes", profile.Capacity }, { "model", profile.Model }, { "flash_mbits", profile.FlashMbits }, { "sha256", hash }, { "compressed", false }, { "requires_matching_firmware", key == null && ExpectedPublicKey() != DefaultPublicKey } };
                }
                finally { if (File.Exists(temp)) File.Delete(temp); }
            }
        }
    }
}
