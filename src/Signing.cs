/*
 * Creates, loads and uses Ed25519 keys through libcrypto via P/Invoke, and reads a model name and
 * flash size from a compiled project image. Key generation exports both halves as PEM into a new
 * uniquely named folder that must lie outside any project tree, which is found by walking parent
 * directories. Signing loads an unencrypted PEM private key, checks its raw public key against an
 * expected hex string, signs, then verifies the result before returning it. Native handles are
 * freed and key bytes cleared in finally blocks. ProjectProfile reads a model string and a size
 * field at an offset stored in the image and derives a capped capacity.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace IXVATO.CloudPack {
 static class Signing {
 const string Library = "libcrypto-3-x64.dll";
 /// <summary>
 /// Uppercase hex with no separators, 64 characters for a 32-byte raw public key, in the same form
 /// Sign builds with BitConverter.ToString minus dashes; Sign compares against it when no expected
 /// key is passed.
 /// </summary>
 public const string DefaultPublicKey = "6961C2B07B68CF443823167A8D9AF57106A7C907E34EF04EE3316E399184D21E";
 [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
 static extern IntPtr BIO_new_mem_buf(IntPtr data, int length);
 [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
 static extern int BIO_free(IntPtr bio);
 [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
 static extern IntPtr PEM_read_bio_PrivateKey(IntPtr bio, IntPtr key, IntPtr callback, IntPtr user);
 [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
 static extern void EVP_PKEY_free(IntPtr key);
 [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
 static extern int EVP_PKEY_get_raw_public_key(IntPtr key, byte[] data, ref UIntPtr length);
 [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
 static extern IntPtr EVP_MD_CTX_new();
 [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
 static extern void EVP_MD_CTX_free(IntPtr ctx);
 [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
 static extern int EVP_DigestSignInit(IntPtr ctx, out IntPtr keyCtx, IntPtr md, IntPtr engine, IntPtr key);
 [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
 static extern int EVP_DigestSign(IntPtr ctx, byte[] signature, ref UIntPtr length, byte[] data, UIntPtr size);
 [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
 static extern int EVP_DigestVerifyInit(IntPtr ctx, out IntPtr keyCtx, IntPtr md, IntPtr engine, IntPtr key);
 [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
 static extern int EVP_DigestVerify(IntPtr ctx, byte[] signature, UIntPtr length, byte[] data, UIntPtr size);
 [DllImport(Library, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
 static extern IntPtr EVP_PKEY_CTX_new_from_name(IntPtr libctx, string name, string properties);
 [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
 static extern int EVP_PKEY_keygen_init(IntPtr ctx);
 [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
 static extern int EVP_PKEY_keygen(IntPtr ctx, out IntPtr key);
 [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
 static extern void EVP_PKEY_CTX_free(IntPtr ctx);
 [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
 static extern IntPtr BIO_s_mem();
 [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
 static extern IntPtr BIO_new(IntPtr method);
 [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
 static extern UIntPtr BIO_ctrl_pending(IntPtr bio);
 [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
 static extern int BIO_read(IntPtr bio, byte[] buffer, int size);
 [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
 static extern int PEM_write_bio_PrivateKey(IntPtr bio, IntPtr key, IntPtr cipher, IntPtr password, int passwordLength, IntPtr callback, IntPtr user);
 [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
 static extern int PEM_write_bio_PUBKEY(IntPtr bio, IntPtr key);
 /// <summary>
 /// Writes the key as PEM with no cipher into a memory BIO and copies it out; a failure after the
 /// buffer exists wipes it before rethrowing.
 /// </summary>
 static byte[] ExportPem(IntPtr key, bool privateKey) {
 IntPtr bio = BIO_new(BIO_s_mem()); if (bio == IntPtr.Zero) throw new InvalidOperationException("密钥导出初始化失败。"); byte[] output = null;
 try {
 int result = privateKey ? PEM_write_bio_PrivateKey(bio, key, IntPtr.Zero, IntPtr.Zero, 0, IntPtr.Zero, IntPtr.Zero) : PEM_write_bio_PUBKEY(bio, key);
 // A pending size of zero or above 16384 is rejected, which also keeps the int cast below in
 // range.
 ulong pending = BIO_ctrl_pending(bio).ToUInt64(); if (result != 1 || pending == 0 || pending > 16384) throw new InvalidOperationException("密钥导出失败。");
 // A short read counts as failure, so a truncated PEM is never returned.
 output = new byte[(int)pending]; if (BIO_read(bio, output, output.Length) != output.Length) throw new InvalidOperationException("密钥导出不完整。"); return output;
 } catch { if (output != null) Array.Clear(output, 0, output.Length); throw; } finally { BIO_free(bio); }
 }
 /// <summary>
 /// CreateNew throws if the file exists, so nothing is overwritten; the path is recorded before
 /// writing so the caller's cleanup also removes a partly written file.
 /// </summary>
 static void WriteNew(string path, byte[] data, List<string> created) {
 using (FileStream stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { created.Add(path); stream.Write(data, 0, data.Length); stream.Flush(true); }
 }
 /// <summary>
 /// Keeps assigning found while climbing to the root, so the result is the outermost matching
 /// ancestor, not the nearest; null means none matched. A match is a folder named private in any
 /// case, or one holding project.bin or any *.apustai file.
 /// </summary>
 static DirectoryInfo FindProjectRoot(string path) {
 DirectoryInfo found = null;
 for (DirectoryInfo item = new DirectoryInfo(Path.GetFullPath(path)); item != null; item = item.Parent) if (item.Name.Equals("private", StringComparison.OrdinalIgnoreCase) || File.Exists(Path.Combine(item.FullName, "project.bin")) || item.EnumerateFiles("*.apustai").Any()) found = item;
 return found;
 }
 /// <summary>
 /// With no project above, the tool folder itself is used; otherwise the folder containing the
 /// outermost project root, e.g. a tool under Proj\tools where Proj holds project.bin yields Proj's
 /// parent. A root with no parent is rejected.
 /// </summary>
 public static string AutomaticKeyDirectory(string toolDirectory) {
 DirectoryInfo project = FindProjectRoot(toolDirectory);
 if (project == null) return Path.GetFullPath(toolDirectory);
 if (project.Parent == null) throw new InvalidOperationException("无法在当前磁盘找到工程外的保存位置，请将打包工具移到独立目录后重试。");
 return project.Parent.FullName;
 }
 public static Dictionary<string,object> GenerateKeyPair(string parent) {
 parent = Path.GetFullPath(parent); if (!Directory.Exists(parent)) throw new InvalidOperationException("请选择已存在的密钥保存文件夹。");
 // A result of AutomaticKeyDirectory passes this check: it is the parent of the outermost match,
 // so neither it nor its ancestors match.
 if (FindProjectRoot(parent) != null) throw new InvalidOperationException("密钥不能保存在工程目录内，请使用“一键配置密钥”自动保存。");
 // Local time plus eight hex digits of a new GUID keep two runs in the same second apart; the
 // existence check below is a further guard.
 string directory = Path.Combine(parent, "OTA签名密钥_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_" + Guid.NewGuid().ToString("N").Substring(0, 8));
 if (Directory.Exists(directory)) throw new IOException("保存目录已存在，请重新生成。");
 IntPtr context = IntPtr.Zero, key = IntPtr.Zero; byte[] privatePem = null; List<string> created = new List<string>(); bool directoryCreated = false;
 try {
 // keygen_init must succeed before keygen fills key; the short-circuit order ensures that.
 context = EVP_PKEY_CTX_new_from_name(IntPtr.Zero, "ED25519", null);
 if (context == IntPtr.Zero || EVP_PKEY_keygen_init(context) != 1 || EVP_PKEY_keygen(context, out key) != 1) throw new InvalidOperationException("生成签名密钥失败，请重试。");
 // Both PEMs are produced before anything touches disk, so an export failure leaves no folder
 // behind.
 privatePem = ExportPem(key, true); byte[] publicPem = ExportPem(key, false);
 Directory.CreateDirectory(directory); directoryCreated = true;
 string privatePath = Path.Combine(directory, "ota_private.pem"), publicPath = Path.Combine(directory, "ota_public.pem");
 WriteNew(privatePath, privatePem, created); WriteNew(publicPath, publicPem, created);
 string instructions = "OTA 工程签名密钥（Ed25519）\r\n\r\nota_private.pem：私钥，自己保管并备份；不要发送给我们或上传网站，不要放进工程。\r\nota_public.pem：公钥，提供给我们制作配套屏固件。\r\n\r\n一键配置会自动启用私钥；屏安装配套公钥的固件后即可使用下载包。\r\n现有屏固件不能直接使用新公钥签名的包，需要先配套公钥。\r\n后续更新继续使用同一对密钥，无需重复生成。服务器只上传 .sttpkg 工程包。\r\n";
 WriteNew(Path.Combine(directory, "使用说明.txt"), new UTF8Encoding(true).GetBytes(instructions), created);
 // configured is false because this method only writes files and records the key nowhere for later
 // signing.
 return new Dictionary<string,object>{{"ok",true},{"directory",directory},{"private_key",privatePath},{"public_key",publicPath},{"algorithm","Ed25519"},{"configured",false},{"requires_matching_firmware",true}};
 } catch {
 // Cleanup errors are swallowed so the original exception is what gets rethrown; the non-recursive
 // folder delete succeeds only once the files are gone.
 foreach (string path in created) { try { File.Delete(path); } catch {} }
 if (directoryCreated) { try { Directory.Delete(directory, false); } catch {} }
 throw;
 } finally { if (privatePem != null) Array.Clear(privatePem, 0, privatePem.Length); if (key != IntPtr.Zero) EVP_PKEY_free(key); if (context != IntPtr.Zero) EVP_PKEY_CTX_free(context); }
 }
 /// <summary>
 /// Returns the raw public key as hex and proves the key can sign by calling Sign with that same
 /// hex as the expected key, so the match check there cannot fail but signing or verification still
 /// can.
 /// </summary>
 public static string ReadPublicKey(string keyPath) {
 if (String.IsNullOrWhiteSpace(keyPath) || !File.Exists(keyPath) || new FileInfo(keyPath).Length > 16384) throw new InvalidOperationException("请选择有效的签名私钥 PEM 文件。");
 // The array stays pinned because BIO_new_mem_buf reads from that address without copying; it is
 // unpinned only after the BIO is freed.
 byte[] data = File.ReadAllBytes(keyPath); GCHandle pinned = GCHandle.Alloc(data, GCHandleType.Pinned); IntPtr bio = IntPtr.Zero, key = IntPtr.Zero; try {
 // Encrypted PEMs are refused up front since no password callback is given to
 // PEM_read_bio_PrivateKey.
 if (Encoding.ASCII.GetString(data).Contains("ENCRYPTED")) throw new InvalidOperationException("请选择未加密的签名私钥。");
 bio = BIO_new_mem_buf(pinned.AddrOfPinnedObject(), data.Length); if (bio != IntPtr.Zero) key = PEM_read_bio_PrivateKey(bio, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
 // Only keys yielding exactly 32 raw public bytes pass; a failed parse and a wrong key type give
 // the same error.
 byte[] publicKey = new byte[32]; UIntPtr length = (UIntPtr)32; if (key == IntPtr.Zero || EVP_PKEY_get_raw_public_key(key, publicKey, ref length) != 1 || ((ulong)length) != 32) throw new InvalidOperationException("请选择 Ed25519 签名私钥。");
 // BitConverter.ToString gives dashed uppercase pairs, e.g. {0x0A,0xFF} becomes "0A-FF", then
 // "0AFF".
 string text = BitConverter.ToString(publicKey).Replace("-", ""); Sign(new byte[] {83, 84, 84}, keyPath, text);
 return text;
 } finally { if (key != IntPtr.Zero) EVP_PKEY_free(key); if (bio != IntPtr.Zero) BIO_free(bio); Array.Clear(data, 0, data.Length); pinned.Free(); }
 }
 /// <summary>
 /// Reads the PEM fresh on each call, requires its public key to equal expectedPublicKey by exact,
 /// case-sensitive comparison, signs data in one shot with no digest, then verifies before
 /// returning 64 bytes.
 /// </summary>
 public static byte[] Sign(byte[] data, string keyPath, string expectedPublicKey = DefaultPublicKey) {
 if (String.IsNullOrWhiteSpace(keyPath) || !File.Exists(keyPath)) throw new InvalidOperationException("尚未配置签名私钥。请先点击“一键配置密钥”；已有私钥可选择“使用已有私钥”。");
 if (new FileInfo(keyPath).Length > 16384) throw new InvalidOperationException("签名文件不正确。");
 byte[] secret = File.ReadAllBytes(keyPath);
 GCHandle pinned = GCHandle.Alloc(secret, GCHandleType.Pinned); IntPtr bio = IntPtr.Zero, key = IntPtr.Zero, context = IntPtr.Zero;
 try {
 if (Encoding.ASCII.GetString(secret).Contains("ENCRYPTED")) throw new InvalidOperationException("请选择配套的未加密签名文件。");
 bio = BIO_new_mem_buf(pinned.AddrOfPinnedObject(), secret.Length);
 if (bio != IntPtr.Zero) key = PEM_read_bio_PrivateKey(bio, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
 if (key == IntPtr.Zero) throw new InvalidOperationException("无法读取签名文件，请选择配套的 PEM 文件。");
 byte[] publicKey = new byte[32]; UIntPtr publicLength = (UIntPtr)32;
 if (EVP_PKEY_get_raw_public_key(key, publicKey, ref publicLength) != 1 || ((ulong)publicLength) != 32 || BitConverter.ToString(publicKey).Replace("-", "") != expectedPublicKey) throw new InvalidOperationException("私钥与当前打包公钥不匹配，请重新配置正确的私钥。");
 // keyContext is an output the init call requires; it belongs to context and is not freed
 // separately.
 context = EVP_MD_CTX_new(); IntPtr keyContext;
 if (context == IntPtr.Zero || EVP_DigestSignInit(context, out keyContext, IntPtr.Zero, IntPtr.Zero, key) != 1) throw new InvalidOperationException("签名初始化失败。");
 byte[] signature = new byte[64]; UIntPtr length = (UIntPtr)64;
 if (EVP_DigestSign(context, signature, ref length, data, (UIntPtr)(ulong)data.Length) != 1 || ((ulong)length) != 64) throw new InvalidOperationException("工程包签名失败。");
 // Verification runs on a fresh context; the finally block frees whichever context is current.
 EVP_MD_CTX_free(context); context = EVP_MD_CTX_new();
 // Checking the signature with the same key before returning stops a bad signature from leaving
 // this method.
 if (context == IntPtr.Zero || EVP_DigestVerifyInit(context, out keyContext, IntPtr.Zero, IntPtr.Zero, key) != 1 || EVP_DigestVerify(context, signature, (UIntPtr)64, data, (UIntPtr)(ulong)data.Length) != 1) throw new InvalidOperationException("工程包签名校验失败。");
 return signature;
 } finally { if (context != IntPtr.Zero) EVP_MD_CTX_free(context); if (key != IntPtr.Zero) EVP_PKEY_free(key); if (bio != IntPtr.Zero) BIO_free(bio); Array.Clear(secret, 0, secret.Length); pinned.Free(); }
 }
 }

 sealed class Entry { public string Name, Path; public long Length; public byte[] Data; }

 sealed class ProjectProfile {
 public string Model; public int FlashMbits; public long Capacity;
 public static ProjectProfile Read(byte[] project) {
 // At least 64 bytes guarantees the offset field at bytes 16 to 19 exists.
 if (project.Length < 64 || project.Length > 4 * 1024 * 1024) throw new InvalidOperationException("project.bin 不完整或过大，请重新编译工程。");
 uint offset = BitConverter.ToUInt32(project, 16);
 // offset must leave 32 bytes after it, covering the 24-byte model and the 16-bit value at
 // offset+30; Length - 32 cannot go negative given the 64-byte minimum.
 if (offset < 32 || offset > project.Length - 32) throw new InvalidOperationException("project.bin 的型号信息不完整，请重新编译工程。");
 // Trailing NULs and spaces are trimmed, so padding to 24 bytes does not reach the model text.
 string model = Encoding.ASCII.GetString(project, (int)offset, 24).TrimEnd('\0', ' ');
 if (String.IsNullOrWhiteSpace(model) || model.Any(Char.IsControl)) throw new InvalidOperationException("工程型号信息不完整，请重新编译工程。");
 // BitConverter reads this value in the machine's byte order.
 int mbits = BitConverter.ToUInt16(project, (int)offset + 30);
 // The long cast before multiplying avoids int overflow. For 128: 128*1048576/8 = 16777216, minus
 // 1908736 gives 14868480; for 14 the result is negative and rejected, and 15 is the smallest
 // value that passes.
 long capacity = (long)mbits * 1024 * 1024 / 8 - 1908736;
 if (capacity <= 0) throw new InvalidOperationException("工程 Flash 容量配置无效，请检查 ApusTAI 的工程设置。");
 // Larger values are capped: 256 gives 33554432 - 1908736 = 31645696, reduced to 14868480.
 return new ProjectProfile { Model = model, FlashMbits = mbits, Capacity = Math.Min(capacity, 14868480) };
 }
 }
}
