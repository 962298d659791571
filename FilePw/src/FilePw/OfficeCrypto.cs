/*
 * Encrypts OOXML packages into an Office compound file with Agile encryption, and decrypts Agile
 * or Standard encrypted files, so callers can set, change or remove the open password. SetPassword
 * and SetPasswordOverDefault feed EncryptAndReplace, which reads or decrypts the package, refuses
 * write-protected content, encrypts it, then checks the temporary result with FastCheck and a full
 * Decrypt before it replaces the original. ChangePassword decrypts with the old password and then
 * either re-encrypts or writes the plain package, under the same verify-then-replace rule. Results
 * are two-element string arrays holding a numeric code and a message. The key derivation, block
 * keys and segment IVs used by Encrypt, AgileSecretKey and DecryptAgile must stay in step, because
 * every result is checked by decrypting it again.
 */
using Alsarex.Shared;
using MultiCommon;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace FilePw
{
    /// <summary>
    /// OOXML（xlsx/docx/pptx）の MS-OFFCRYPTO（OLE 複合書類）暗号。
    /// 解除は「Excel の既定パスワード」を当てて行うこともできる。
    /// 設定は通常の暗号化と同じ Agile 方式（SHA-512 / AES-256 / 100,000 回）で行う。
    /// いずれも .NET の AES と SHA のみを使う（自前暗号なし）。
    /// </summary>
    static class OfficeCrypto
    {
        // Excel 互換：念のため 100,000 回。
        private const int SPIN_COUNT = 100000;
        // Excel が未暗号化ブックに対して読み取りだけを試みるパスワード。
        public const string EXCEL_DEFAULT_PASSWORD = "VelvetSweatshop";

        /// <summary>
        /// Used as the size of both random salts. Encrypt writes the value 16 into the saltSize
        /// attribute, so the two must agree.
        /// </summary>
        private const int SALT = 16;
        private const int BLOCK = 16;
        private const int KEY_BYTES = 32;      // AES-256
        private const int HASH = 64;           // SHA-512
        /// <summary>
        /// The package is encrypted in pieces of this size, each with its own IV taken from its
        /// index. For example, a 10,001-byte package gives segments 0, 1 and 2 of 4096, 4096 and
        /// 1809 bytes, and the last piece is zero-padded to 1824 bytes.
        /// </summary>
        private const int SEGMENT = 4096;      // 暗号化の区切り単位

        // ブロック鍵（MS-OFFCRYPTO 固定値）。
        private static readonly byte[] BlkVerifierInput = { 0xfe, 0xa7, 0xd2, 0x76, 0x3b, 0x4b, 0x9e, 0x79 };
        /// <summary>
        /// Each of these block arrays is appended to a hash to derive a separate key or IV.
        /// Encrypt, AgileSecretKey and DecryptAgile use the same arrays, the values MS-OFFCRYPTO
        /// fixes, so Office and other readers open what Encrypt writes, and this reads theirs.
        /// </summary>
        private static readonly byte[] BlkVerifierValue = { 0xd7, 0xaa, 0x0f, 0x6d, 0x30, 0x61, 0x34, 0x4e };
        private static readonly byte[] BlkKeyValue = { 0x14, 0x6e, 0x0b, 0xe7, 0xab, 0xac, 0xd0, 0xd6 };
        private static readonly byte[] BlkHmacKey = { 0x5f, 0xb2, 0xad, 0x01, 0x0c, 0xb9, 0xe1, 0xf6 };
        private static readonly byte[] BlkHmacValue = { 0xa0, 0x67, 0x7f, 0x02, 0xb2, 0x2c, 0x84, 0x33 };

        /// <summary>ファイルが OOXML（zip）形式か。</summary>
        public static bool IsOoxml(string fileName)
        {
            // FileShare.ReadWrite lets the header be read even while another process has the file
            // open for writing.
            using (var fs = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                var b = new byte[4];
                // Compares the first four bytes with the zip local-header signature. A file
                // shorter than four bytes gives false.
                return fs.Read(b, 0, 4) == 4 && b[0] == 'P' && b[1] == 'K' && b[2] == 3 && b[3] == 4;
            }
        }

        // ---- 判定（FastCheck の結果を流用） ----

        /// <summary>読み取りパスワードを設定する。</summary>
        public static string[] SetPassword(string fileName, string passwordVal, string kind)
        {
            string[] fastJudge;
            // An exception thrown by FastCheck is returned as code -11 with its message, and
            // nothing is written.
            try { fastJudge = Alsarex.Shared.FastCheck.Check(fileName, kind); }
            catch (Exception e) { return new string[] { FPMain.RET_ERROR.ToString(), e.Message }; }
            if (fastJudge == null) { return new string[] { FPMain.RET_BAD_FILE.ToString(), CultureControl.GetResString("CLS_ALL_MSG_BADFILE") }; }
            int code = int.Parse(fastJudge[0]);
            // -1 is treated as "already has a read password" and is reported as -5.
            if (code == FPMain.RET_PROTECT) { return new string[] { FPMain.RET_ALREADY_SET.ToString(), CultureControl.GetResString("CLS_ALL_MSG_ALREADY_READPW") }; }
            // Any code other than -1 and -2 is passed back unchanged. Only -2 goes on to
            // encryption.
            if (code != FPMain.RET_UNPROTECT) { return fastJudge; }
            // A null current password makes EncryptAndReplace read the file bytes as a plain
            // package.
            return EncryptAndReplace(fileName, null, passwordVal, kind);
        }

        // ---- Excel の既定パスワード（VelvetSweatshop）による解除 ----

        /// <summary>Excel の既定パスワードで暗号化されたファイルに読み取りパスワードを設定する。</summary>
        public static string[] SetPasswordOverDefault(string fileName, string passwordVal, string kind)
        {
            // No FastCheck runs first here. If the file is not encrypted with the default
            // password, Decrypt returns null and EncryptAndReplace reports -7.
            return EncryptAndReplace(fileName, EXCEL_DEFAULT_PASSWORD, passwordVal, kind);
        }

        // ---- パスワード変更（元のパスワードで復号し、新しいパスワードで再暗号化する） ----
        // newPassword が null の場合は、復号した内容をそのまま書き出してパスワードを解除する。

        public static string[] ChangePassword(string fileName, string oldPassword, string newPassword, string kind)
        {
            // The finally block deletes this temporary file on every path, including failures.
            string tempFileName = FPMain.ChangeTempName(fileName);
            try
            {
                // Plain zip files, and encrypted files whose layout CanDecrypt rejects, are
                // reported as unsupported before any password is tried.
                if (IsOoxml(fileName) || !CanDecrypt(fileName))
                { return FPMain.ChangeUnsupported(); }
                // VerifyPassword checks only the key encryptor's verifier, without reading the
                // package, so a wrong old password gets its own result.
                if (!VerifyPassword(fileName, oldPassword))
                { return FPMain.ChangeWrongPassword(); }

                byte[] package = Decrypt(fileName, oldPassword);
                // The decrypted bytes must start with the zip signature; anything else is reported
                // as a bad file (-7).
                if (package == null || package.Length < 4 || package[0] != 0x50 || package[1] != 0x4B || package[2] != 3 || package[3] != 4)
                { return new string[] { FPMain.RET_BAD_FILE.ToString(), CultureControl.GetResString("CLS_ALL_MSG_BADFILE") }; }

                // With a null new password, the decrypted package is written as it is, which
                // removes the password.
                byte[] changed = newPassword == null ? package : Encrypt(package, newPassword);
                File.WriteAllBytes(tempFileName, changed);

                string[] judge = Alsarex.Shared.FastCheck.Check(tempFileName, kind);
                // After removal FastCheck must report -2, the same code SetPassword treats as
                // unprotected. After a change it must report -1.
                int expected = newPassword == null ? -2 : -1;
                // The round trip must reproduce the package byte for byte: the plain temp file is
                // read back, or the encrypted one is decrypted with the new password.
                byte[] decrypted = newPassword == null ? File.ReadAllBytes(tempFileName) : Decrypt(tempFileName, newPassword);
                // A failed check throws, so the catch below returns -11 with the verify-fail
                // message and the original file stays untouched.
                if (judge == null || int.Parse(judge[0]) != expected || decrypted == null || !decrypted.SequenceEqual(package))
                { throw new InvalidDataException(CultureControl.GetResString("CLS_ALL_MSG_CHG_VERIFYFAIL")); }

                // Backup and replacement are left to FPMain.ReplaceWithBackup. The finally block
                // still removes the temp file if it is left over.
                return FPMain.ReplaceWithBackup(tempFileName, fileName);
            }
            catch (Exception e)
            {
                FPOther.DebugLog(e.HResult, "OfficeCrypto.ChangePassword: " + e.Message + " -> " + fileName);
                // Newlines are turned into spaces so the message stays on one line for the caller.
                return new string[] { FPMain.RET_ERROR.ToString(), e.Message.Replace('\n', ' ') };
            }
            finally
            {
                try { if (File.Exists(tempFileName)) { File.Delete(tempFileName); } } catch { }
            }
        }

        /// <summary>
        /// Tells, without a password, whether the file's encryption layout is one that Decrypt can
        /// handle.
        /// </summary>
        internal static bool CanDecrypt(string fileName)
        {
            using (var cf = new CompoundFile(fileName))
            {
                if (!cf.Exists("EncryptionInfo") || !cf.Exists("EncryptedPackage")) { return false; }
                // Uses the same 1048576 argument as Decrypt and VerifyPassword, so all three read
                // the same header bytes.
                var info = cf.ReadStream("EncryptionInfo", 1048576);
                switch (EncryptionKind(info))
                {
                    // Agile needs all three XML elements. keyData and encryptedKey must both name
                    // AES, CBC chaining and one of the four SHA hashes. dataIntegrity is only
                    // checked for presence here.
                    case 'A': AgileXml(info, out XmlElement keyDataProbe, out XmlElement encryptedKeyProbe, out XmlElement dataIntegrityProbe); if (keyDataProbe == null || encryptedKeyProbe == null || dataIntegrityProbe == null) { return false; } foreach (XmlElement e in new XmlElement[] { keyDataProbe, encryptedKeyProbe }) { if (e.GetAttribute("cipherAlgorithm") != "AES" || e.GetAttribute("cipherChaining") != "ChainingModeCBC" || !IsSupportedHash(e.GetAttribute("hashAlgorithm"))) { return false; } } return true;
                    // Standard needs both bits of 0x24 set in the flags at offset 4, the same test
                    // StandardKey makes. For example, flags 0x24 pass and 0x04 fails.
                    case 'S': return info.Length >= 8 && (BitConverter.ToUInt32(info, 4) & 0x24) == 0x24;
                    default: return false;
                }
            }
        }

        private static string[] EncryptAndReplace(string fileName, string currentPassword, string passwordVal, string kind)
        {
            var dir = Path.GetDirectoryName(Path.GetFullPath(fileName));
            // The temp file is placed in the target's own directory because File.Replace needs
            // both files on the same volume. Eight hex characters from a new GUID keep the name
            // unique.
            var tmp = Path.Combine(dir, "~dravolix" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".tmp");
            // Holds a backup path only after this call has made the copy, so the catch block
            // deletes only a backup created here.
            string renName = null;

            try
            {
                byte[] package;
                if (currentPassword == null)
                {
                    package = File.ReadAllBytes(fileName);
                }
                else
                {
                    package = Decrypt(fileName, currentPassword);
                    // Same zip-signature check as in ChangePassword. A file that is not encrypted
                    // with currentPassword also ends up here, because Decrypt returns null.
                    if (package == null || package.Length < 4 || package[0] != 0x50 || package[1] != 0x4B || package[2] != 3 || package[3] != 4)
                    { return new string[] { FPMain.RET_BAD_FILE.ToString(), CultureControl.GetResString("CLS_ALL_MSG_BADFILE") }; }
                }

                // Write protection is read from the plain package, before any encryption work is
                // done.
                var writePw = HasWritePassword(package);
                if (writePw == true)
                { return new string[] { FPMain.RET_ERROR.ToString(), CultureControl.GetResString("CLS_ALL_MSG_WRITE_PW") }; }
                // An undecidable result returns null rather than a code array, and nothing is
                // written.
                if (writePw == null) { return null; }

                // Encrypt draws fresh salts and keys on every call, so two runs with the same
                // password give different bytes.
                byte[] encrypted = Encrypt(package, passwordVal);
                File.WriteAllBytes(tmp, encrypted);

                // 検証：判定と復号（どちらも一時ファイルに対して行い、検証が通った時のみ差し替える）
                var judge = Alsarex.Shared.FastCheck.Check(tmp, kind);
                // Decrypting the temp file with the new password proves the written file opens
                // with it.
                var back = Decrypt(tmp, passwordVal);
                // FastCheck must now report -1, and the decrypted bytes must equal the original
                // package.
                if (judge == null || int.Parse(judge[0]) != FPMain.RET_PROTECT
                    || back == null || !back.SequenceEqual(package))
                { throw new InvalidDataException(CultureControl.GetResString("CLS_ALL_MSG_PDF_VERIFYFAIL")); }

                // The backup is copied before the replacement, so the original content exists
                // somewhere at every moment.
                if (GConVal.conVal.BackupMode)
                {
                    renName = FPMain.GetRenName(fileName);
                    if (renName == null) { return new string[] { FPMain.RET_ERROR.ToString(), CultureControl.GetResString("CLS_ALL_MSG_RENFAILED") }; }
                    // File.Copy without overwrite fails if renName already exists. That failure is
                    // reported as a rename failure and stops the operation.
                    try { File.Copy(fileName, renName); }
                    catch (Exception e) { FPOther.DebugLog(e.HResult, e.Message); renName = null; return new string[] { FPMain.RET_ERROR.ToString(), CultureControl.GetResString("CLS_ALL_MSG_RENFAILED") + " " + e.Message }; }
                }

                // A null backup argument means File.Replace keeps no copy of its own. Afterwards
                // tmp no longer exists, so the finally block does nothing.
                File.Replace(tmp, fileName, null);
                // -4 with an empty message is the success result.
                return new string[] { FPMain.RET_SET_SUCCESS.ToString(), "" };
            }
            catch (Exception e)
            {
                FPOther.DebugLog(e.HResult, "OfficeCrypto: " + e.Message + " -> " + fileName);
                // Removes a backup made by this call when a later step failed, since the original
                // was not replaced.
                if (renName != null) { try { File.Delete(renName); } catch { } }
                return new string[] { FPMain.RET_ERROR.ToString(), e.Message.Replace('\n', ' ') };
            }
            finally
            {
                try { if (File.Exists(tmp)) { File.Delete(tmp); } } catch { }
            }
        }

        // ---- 書き込み保護の検出 ----

        /// <summary>OOXML 内の書き込み保護を検出する。true=書き込み保護あり、false=なし、null=判定不能。</summary>
        internal static bool? HasWritePassword(byte[] package)
        {
            // Only the first part found decides the result, checked in this order:
            // xl/workbook.xml, xl/workbook.bin, word/settings.xml, ppt/presentation.xml.
            using (var ms = new MemoryStream(package))
            using (var zip = new System.IO.Compression.ZipArchive(ms, System.IO.Compression.ZipArchiveMode.Read))
            {
                // Returns null for a missing entry, otherwise the entry's whole text read as
                // UTF-8.
                Func<string, string> read = name =>
                {
                    var entry = zip.GetEntry(name);
                    if (entry == null) { return null; }
                    using (var sr = new StreamReader(entry.Open(), System.Text.Encoding.UTF8)) { return sr.ReadToEnd(); }
                };

                var workbook = read("xl/workbook.xml");
                if (workbook != null)
                {
                    // Matches only the first fileSharing start tag, with or without a namespace
                    // prefix.
                    var m = System.Text.RegularExpressions.Regex.Match(workbook, @"<(?:\w+:)?fileSharing\b[^>]*>");
                    // Only that tag's attributes are inspected. A tag such as <fileSharing
                    // readOnlyRecommended="1"/> gives false.
                    return m.Success && (m.Value.Contains("reservationPassword=") || m.Value.Contains("hashValue="));
                }
                // The binary workbook's attributes are not parsed, so any FileSharing record makes
                // the result undecidable.
                var xlsbEntry = zip.GetEntry("xl/workbook.bin");
                if (xlsbEntry != null)
                {
                    // FileSharing (0x0224) レコードがあれば判定不能とする。
                    byte[] workbookBin;
                    using (var stream = xlsbEntry.Open()) using (var buffer = new MemoryStream()) { stream.CopyTo(buffer); workbookBin = buffer.ToArray(); }
                    return HasBiff12Record(workbookBin, 0x0224) ? null : (bool?)false;
                }
                var word = read("word/settings.xml");
                // Any writeProtection element counts, whatever its attributes.
                if (word != null) { return System.Text.RegularExpressions.Regex.IsMatch(word, @"<(?:\w+:)?writeProtection\b"); }
                var ppt = read("ppt/presentation.xml");
                if (ppt != null) { return System.Text.RegularExpressions.Regex.IsMatch(ppt, @"<(?:\w+:)?modifyVerifier\b"); }
                // A package with none of these parts is treated as having no write protection.
                return false;
            }
        }

        /// <summary>
        /// Walks BIFF12 records. Each record has an id of up to 2 bytes and a length of up to 4
        /// bytes, 7 bits per byte, with the high bit meaning "more bytes follow". For example,
        /// bytes A4 04 give id 0x24 | (0x04 &lt;&lt; 7) = 0x224.
        /// </summary>
        private static bool HasBiff12Record(byte[] b, int wanted)
        {
            int i = 0;
            while (i < b.Length)
            {
                int id = 0, len = 0;
                for (int k = 0; k < 2 && i < b.Length; k++) { byte v = b[i++]; id |= (v & 0x7f) << (7 * k); if ((v & 0x80) == 0) { break; } }
                for (int k = 0; k < 4 && i < b.Length; k++) { byte v = b[i++]; len |= (v & 0x7f) << (7 * k); if ((v & 0x80) == 0) { break; } }
                // The id is compared before the body is skipped, so a match is found even in a
                // final, truncated record.
                if (id == wanted) { return true; }
                // A length that runs past the end stops the scan with false rather than reading
                // out of range.
                if (len < 0 || i + len > b.Length) { return false; }
                i += len;
            }
            return false;
        }

        // ---- 暗号化（Agile / CBC / 読み取りパスワードのみ） ----

        public static byte[] Encrypt(byte[] package, string password)
        {
            // salt makes the data IVs, keySalt goes into the password hash, secretKey encrypts the
            // package, verifier proves the password and hmacKey signs the encrypted stream.
            var salt = Random(SALT);        // keyData
            var keySalt = Random(SALT);     // encryptedKey
            var secretKey = Random(KEY_BYTES);
            var verifier = Random(BLOCK);
            var hmacKey = Random(HASH);

            // The starting hash is SHA-512 of keySalt followed by the UTF-16LE password.
            byte[] hash = Sha512(keySalt, Encoding.Unicode.GetBytes(password));
            using (var sha = SHA512.Create())
            {
                // Four bytes for the round counter followed by the 64-byte previous hash.
                var input = new byte[HASH + 4];
                // Each round hashes the little-endian counter i followed by the previous hash.
                // AgileSecretKey repeats exactly this with the spinCount written into the XML.
                for (int i = 0; i < SPIN_COUNT; i++)
                {
                    BitConverter.GetBytes(i).CopyTo(input, 0);
                    hash.CopyTo(input, 4);
                    hash = sha.ComputeHash(input);
                }
            }

            // Each block array gives its own key: SHA-512(hash + block), cut to 32 bytes.
            Func<byte[], byte[]> key = blk => Sha512(hash, blk).Take(KEY_BYTES).ToArray();

            // keySalt (16 bytes) is used directly as the IV. AgileSecretKey builds Fit(saltValue,
            // 16), which equals it.
            var encVerifierInput = Aes(key(BlkVerifierInput), keySalt, verifier);
            // The verifier is one AES block, and its 64-byte SHA-512 hash is four blocks, so no
            // zero padding is added.
            var encVerifierValue = Aes(key(BlkVerifierValue), keySalt, Sha512(verifier));
            // The 32-byte secret key is two blocks. Only the correct password's derived key
            // recovers it.
            var encKeyValue = Aes(key(BlkKeyValue), keySalt, secretKey);

            // 暗号化されたパッケージ：非暗号化サイズ(8) + 暗号化済みの 4096 バイト単位
            var enc = new MemoryStream();
            // The 8-byte little-endian plain length comes first, so decryption can drop the zero
            // padding of the last segment.
            enc.Write(BitConverter.GetBytes((long)package.Length), 0, 8);
            int segment = 0;
            // An empty package produces only the 8-byte length prefix.
            for (int off = 0; off < package.Length; off += SEGMENT)
            {
                int len = Math.Min(SEGMENT, package.Length - off);
                var part = new byte[len];
                Buffer.BlockCopy(package, off, part, 0, len);
                // Each segment's IV is the first 16 bytes of SHA-512(salt + 4-byte segment index).
                // Aes zero-pads a short final segment.
                var enc1 = Aes(secretKey, Iv(salt, BitConverter.GetBytes(segment)), part);
                enc.Write(enc1, 0, enc1.Length);
                segment++;
            }
            var encPkg = enc.ToArray();

            byte[] hmac;
            // The HMAC covers the whole encrypted stream, including the length prefix, because
            // DecryptAgile hashes the stream exactly as it reads it.
            using (var h = new HMACSHA512(hmacKey)) { hmac = h.ComputeHash(encPkg); }
            // The HMAC key and value are 64 bytes each, four blocks, encrypted under IVs derived
            // from salt and the two HMAC block arrays.
            var encHmacKey = Aes(secretKey, Iv(salt, BlkHmacKey), hmacKey);
            var encHmacValue = Aes(secretKey, Iv(salt, BlkHmacValue), hmac);
            // Shared by keyData and encryptedKey. These values must match the constants above,
            // because AgileSecretKey and DecryptAgile parse them back and reject mismatches.
            var keyAttrs = "saltSize=\"16\" blockSize=\"16\" keyBits=\"256\" hashSize=\"64\" "
                + "cipherAlgorithm=\"AES\" cipherChaining=\"ChainingModeCBC\" hashAlgorithm=\"SHA512\"";

            // Built by string concatenation. Base64 text holds no characters that need escaping
            // inside attribute values.
            var info = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\r\n"
                + "<encryption xmlns=\"http://schemas.microsoft.com/office/2006/encryption\" "
                + "xmlns:p=\"http://schemas.microsoft.com/office/2006/keyEncryptor/password\" "
                + "xmlns:c=\"http://schemas.microsoft.com/office/2006/keyEncryptor/certificate\">"
                + "<keyData " + keyAttrs + " saltValue=\"" + B64(salt) + "\"/>"
                + "<dataIntegrity encryptedHmacKey=\"" + B64(encHmacKey) + "\" encryptedHmacValue=\"" + B64(encHmacValue) + "\"/>"
                + "<keyEncryptors><keyEncryptor uri=\"http://schemas.microsoft.com/office/2006/keyEncryptor/password\">"
                + "<p:encryptedKey spinCount=\"" + SPIN_COUNT + "\" " + keyAttrs
                + " saltValue=\"" + B64(keySalt) + "\" encryptedVerifierHashInput=\"" + B64(encVerifierInput)
                + "\" encryptedVerifierHashValue=\"" + B64(encVerifierValue) + "\" encryptedKeyValue=\"" + B64(encKeyValue) + "\"/>"
                + "</keyEncryptor></keyEncryptors></encryption>";

            var encInfo = new MemoryStream();
            // Version 4.4 with flags 0x40 is exactly the header EncryptionKind recognises as
            // Agile.
            encInfo.Write(new byte[] { 4, 0, 4, 0, 0x40, 0, 0, 0 }, 0, 8);   // Agile 4.4、予約領域 0x40
            var xmlBytes = Encoding.UTF8.GetBytes(info);
            encInfo.Write(xmlBytes, 0, xmlBytes.Length);

            var comp = new CfbWriter.Node("Root Entry", null);
            comp.Add(new CfbWriter.Node("EncryptionInfo", encInfo.ToArray()));
            comp.Add(new CfbWriter.Node("EncryptedPackage", encPkg));
            var dataSpaces = comp.Add(new CfbWriter.Node("\u0006DataSpaces", null));
            dataSpaces.Add(new CfbWriter.Node("Version", DataSpaceVersion()));
            dataSpaces.Add(new CfbWriter.Node("DataSpaceMap", DataSpaceMap()));
            // Add returns the added node, so a chained Add nests the stream inside the new
            // storage.
            dataSpaces.Add(new CfbWriter.Node("DataSpaceInfo", null)).Add(new CfbWriter.Node("StrongEncryptionDataSpace", DataSpaceDefinition()));
            dataSpaces.Add(new CfbWriter.Node("TransformInfo", null)).Add(new CfbWriter.Node("StrongEncryptionTransform", null)).Add(new CfbWriter.Node("\u0006Primary", TransformPrimary()));
            return CfbWriter.Build(comp);
        }

        // ---- 復号（Excel の既定パスワード等） ----

        public static byte[] Decrypt(string fileName, string password)
        {
            // Returns null when either stream is missing, the kind is not recognised, or the
            // password is wrong.
            using (var cf = new CompoundFile(fileName))
            {
                if (!cf.Exists("EncryptionInfo") || !cf.Exists("EncryptedPackage")) { return null; }
                var info = cf.ReadStream("EncryptionInfo", 1048576);
                switch (EncryptionKind(info))
                {
                    case 'A': return DecryptAgile(cf, info, password);
                    case 'S': return DecryptStandard(cf, info, password);
                    default: return null;
                }
            }
        }

        /// <summary>
        /// Reads the little-endian major and minor version and the flags. For example, bytes 04 00
        /// 04 00 40 00 00 00 give 'A', and 03 00 02 00 give 'S' whatever the flags are, because
        /// StandardKey tests the flags later.
        /// </summary>
        private static char EncryptionKind(byte[] info)
        {
            // Too short for a header means unsupported, which also keeps AgileXml from reading
            // before offset 8.
            if (info.Length < 8) { return '-'; }
            int major = info[0] | (info[1] << 8), minor = info[2] | (info[3] << 8);
            uint flags = BitConverter.ToUInt32(info, 4);
            if (major == 4 && minor == 4 && flags == 0x40) { return 'A'; }
            if ((major == 2 || major == 3 || major == 4) && minor == 2) { return 'S'; }
            return '-';
        }

        public static bool VerifyPassword(string fileName, string password)
        {
            byte[] info;
            // The compound file is closed before the slow key derivation runs.
            using (var cf = new CompoundFile(fileName))
            {
                if (!cf.Exists("EncryptionInfo") || !cf.Exists("EncryptedPackage")) { return false; }
                info = cf.ReadStream("EncryptionInfo", 1048576);
            }
            switch (EncryptionKind(info))
            {
                // Only encryptedKey matters for checking the password. keyData and dataIntegrity
                // are used only when decrypting.
                case 'A': AgileXml(info, out XmlElement keyData, out XmlElement encryptedKey, out XmlElement dataIntegrity); return AgileSecretKey(encryptedKey, password) != null;
                case 'S': return StandardKey(info, password) != null;
                default: return false;
            }
        }

        // ---------- 復号：Agile ----------

        private static void AgileXml(byte[] info, out XmlElement kd, out XmlElement ek, out XmlElement di)
        {
            var xml = new XmlDocument { XmlResolver = null };   // 外部参照・実体宣言は解決しない
            // The XML follows the 8-byte version and flags header.
            xml.LoadXml(Encoding.UTF8.GetString(info, 8, info.Length - 8));
            var ns = new XmlNamespaceManager(xml.NameTable);
            ns.AddNamespace("e", "http://schemas.microsoft.com/office/2006/encryption");
            ns.AddNamespace("p", "http://schemas.microsoft.com/office/2006/keyEncryptor/password");
            // The // search finds each element anywhere in the document. A missing element gives
            // null, and callers check for it.
            kd = (XmlElement)xml.SelectSingleNode("//e:keyData", ns);
            ek = (XmlElement)xml.SelectSingleNode("//p:encryptedKey", ns);
            di = (XmlElement)xml.SelectSingleNode("//e:dataIntegrity", ns);
        }

        private static bool IsSupportedHash(string hashName)
        {
            return hashName == "SHA1" || hashName == "SHA256" || hashName == "SHA384" || hashName == "SHA512";
        }

        /// <summary>password で keyEncryptor のベリファイアを検証し、秘密鍵を返す（不正なら null）。</summary>
        private static byte[] AgileSecretKey(XmlElement ek, string password)
        {
            // A null element or anything other than AES-CBC counts as a wrong password.
            if (ek == null || ek.GetAttribute("cipherAlgorithm") != "AES" || ek.GetAttribute("cipherChaining") != "ChainingModeCBC") { return null; }
            var alg = ek.GetAttribute("hashAlgorithm");
            if (!IsSupportedHash(alg)) { return null; }

            // keyBits of 128, 192 or 256 gives 16, 24 or 32 key bytes.
            int keyBytes = int.Parse(ek.GetAttribute("keyBits")) / 8;
            int blockBytes = int.Parse(ek.GetAttribute("blockSize"));
            int saltBytes = int.Parse(ek.GetAttribute("saltSize"));
            int hashBytes = int.Parse(ek.GetAttribute("hashSize"));
            int spinCount = int.Parse(ek.GetAttribute("spinCount"));
            // Accepts a spinCount only from 0 to 10,000,000, which bounds how long one attempt can
            // run.
            if ((keyBytes != 16 && keyBytes != 24 && keyBytes != KEY_BYTES) || blockBytes != BLOCK || spinCount < 0 || spinCount > 10000000) { return null; }

            var saltValue = Convert.FromBase64String(ek.GetAttribute("saltValue"));
            var verifierIn = Convert.FromBase64String(ek.GetAttribute("encryptedVerifierHashInput"));
            var verifierVal = Convert.FromBase64String(ek.GetAttribute("encryptedVerifierHashValue"));

            using (var hash = NewHash(alg))
            {
                // Uses the file's own hash algorithm, so SHA-1 files with 20-byte hashes go
                // through the same path.
                byte[] h = hash.ComputeHash(saltValue.Concat(Encoding.Unicode.GetBytes(password)).ToArray());
                var buf = new byte[4 + h.Length];
                for (int i = 0; i < spinCount; i++)
                {
                    BitConverter.GetBytes(i).CopyTo(buf, 0);
                    h.CopyTo(buf, 4);
                    h = hash.ComputeHash(buf);
                }
                // Each key is hash(h + block) fitted to keyBytes: cut when longer, or padded with
                // 0x36 when shorter. For example, a 20-byte SHA-1 hash for a 32-byte key gets
                // twelve bytes of 0x36.
                Func<byte[], byte[]> key = blk => Fit(hash.ComputeHash(h.Concat(blk).ToArray()), keyBytes);

                // The IV for all three key-encryptor values is the salt fitted to 16 bytes.
                var ivKey = Fit(saltValue, blockBytes);
                var input = AesDec(key(BlkVerifierInput), ivKey, verifierIn);
                var value = AesDec(key(BlkVerifierValue), ivKey, verifierVal);
                // The decrypted buffers are whole blocks and must hold at least saltSize and
                // hashSize bytes.
                if (input.Length < saltBytes || value.Length < hashBytes) { return null; }
                // The expected value is the hash of the first saltSize bytes of the decrypted
                // verifier input. With SHA-512, 64 bytes are then compared.
                var expect = hash.ComputeHash(input, 0, saltBytes);
                // A hashSize larger than the algorithm's output is rejected instead of being
                // compared.
                if (hashBytes > expect.Length || !expect.Take(hashBytes).SequenceEqual(value.Take(hashBytes))) { return null; }    // パスワード不一致

                // The third block key unlocks the secret key. Block padding beyond keyBytes is cut
                // off.
                var secret = AesDec(key(BlkKeyValue), ivKey, Convert.FromBase64String(ek.GetAttribute("encryptedKeyValue")));
                return secret.Length < keyBytes ? null : secret.Take(keyBytes).ToArray();
            }
        }

        private static byte[] DecryptAgile(CompoundFile cf, byte[] info, string password)
        {
            AgileXml(info, out XmlElement keyData, out XmlElement encryptedKey, out XmlElement dataIntegrity);
            // A missing encryptedKey is handled inside AgileSecretKey, which returns null for it.
            if (keyData == null || dataIntegrity == null) { return null; }
            var secret = AgileSecretKey(encryptedKey, password);
            if (secret == null) { return null; }
            if (keyData.GetAttribute("cipherAlgorithm") != "AES" || keyData.GetAttribute("cipherChaining") != "ChainingModeCBC") { return null; }
            var alg = keyData.GetAttribute("hashAlgorithm");
            if (!IsSupportedHash(alg)) { return null; }
            int keyBytes = int.Parse(keyData.GetAttribute("keyBits")) / 8;
            int hashSize = int.Parse(keyData.GetAttribute("hashSize"));
            // keyData must declare the same key size as the recovered secret.
            if (int.Parse(keyData.GetAttribute("blockSize")) != BLOCK || keyBytes != secret.Length) { return null; }
            var saltValue = Convert.FromBase64String(keyData.GetAttribute("saltValue"));

            var pkg = cf.OpenStream("EncryptedPackage").Read(0, int.MaxValue);
            if (pkg.Length < 8) { return null; }

            using (var hash = NewHash(alg))
            {
                // Segment and HMAC IVs are hash(keyData salt + block) fitted to 16 bytes. For
                // SHA-512 this equals Encrypt's Iv.
                Func<byte[], byte[]> key = blk => Fit(hash.ComputeHash(saltValue.Concat(blk).ToArray()), BLOCK);
                // The HMAC key and expected value are decrypted with the secret and cut to
                // hashSize.
                var encHmacKey = AesDec(secret, key(BlkHmacKey), Convert.FromBase64String(dataIntegrity.GetAttribute("encryptedHmacKey"))).Take(hashSize).ToArray();
                var encHmacValue = AesDec(secret, key(BlkHmacValue), Convert.FromBase64String(dataIntegrity.GetAttribute("encryptedHmacValue"))).Take(hashSize).ToArray();
                // Integrity is checked before any decryption. Any changed byte or wrong key gives
                // null.
                using (var mac = Hmac(alg, encHmacKey)) { if (!mac.ComputeHash(pkg).SequenceEqual(encHmacValue)) { return null; } }

                long origSize = BitConverter.ToInt64(pkg, 0);
                // The stated size must fit in the bytes that follow the prefix.
                if (origSize < 0 || origSize > pkg.Length - 8) { return null; }
                var plain = new MemoryStream();

                int segment = 0;
                // The loop stops as soon as enough plain bytes have been gathered, so trailing
                // segments are ignored.
                for (int off = 8; off < pkg.Length && plain.Length < origSize; off += SEGMENT)
                {
                    int len = Math.Min(SEGMENT, pkg.Length - off);
                    var part = new byte[len];
                    Buffer.BlockCopy(pkg, off, part, 0, len);
                    var dec = AesDec(secret, key(BitConverter.GetBytes(segment)), part);
                    // Trims padding from the last segment. For example, an origSize of 10,001
                    // writes 4096, 4096 and then only 1809 of 1824 bytes.
                    plain.Write(dec, 0, (int)Math.Min(dec.Length, origSize - plain.Length));
                    segment++;
                }
                // A stream that runs out before origSize is reached gives null.
                return plain.Length == origSize ? plain.ToArray() : null;
            }
        }

        /// <summary>
        /// Padding is off, so inputs must be whole blocks. Aes and AesDec ensure this. ECB callers
        /// pass a null IV.
        /// </summary>
        private static System.Security.Cryptography.Aes NewAes(CipherMode mode, byte[] key, byte[] iv)
        {
            var a = System.Security.Cryptography.Aes.Create();
            a.Mode = mode; a.Padding = PaddingMode.None; a.Key = key;
            if (iv != null) { a.IV = iv; }
            return a;
        }

        /// <summary>
        /// Returns null for unknown names. Callers check IsSupportedHash first.
        /// </summary>
        private static HashAlgorithm NewHash(string hashName)
        {
            switch (hashName) { case "SHA1": return SHA1.Create(); case "SHA256": return SHA256.Create(); case "SHA384": return SHA384.Create(); case "SHA512": return SHA512.Create(); default: return null; }
        }

        /// <summary>
        /// Any other name falls to HMACSHA512. It is reached only after IsSupportedHash has passed.
        /// </summary>
        private static HMAC Hmac(string hashName, byte[] key)
        {
            switch (hashName) { case "SHA1": return new HMACSHA1(key); case "SHA256": return new HMACSHA256(key); case "SHA384": return new HMACSHA384(key); default: return new HMACSHA512(key); }
        }

        /// <summary>Standard method. 50,000 回ストレッチ、鍵派生はブロック番号 0、復号は ECB。</summary>
        private static byte[] StandardKey(byte[] info, string password)
        {
            // Requires the same flag bits that CanDecrypt tests.
            if ((BitConverter.ToUInt32(info, 4) & 0x24) != 0x24) { return null; }
            // The header size sits at offset 8 and the header starts at 12. The algorithm ID, hash
            // ID and key size are at header offsets 8, 12 and 16.
            int headerSize = (int)BitConverter.ToUInt32(info, 8);
            int h = 12;
            uint algId = BitConverter.ToUInt32(info, h + 8);
            uint algHash = BitConverter.ToUInt32(info, h + 12);
            int keySizeBits = (int)BitConverter.ToUInt32(info, h + 16);
            if (algId != 0x660E && algId != 0x660F && algId != 0x6610) { return null; }            // AES
            if (algHash != 0 && algHash != 0x8004) { return null; }                                 // 0 と SHA-1 のみ
            if (keySizeBits != 128 && keySizeBits != 192 && keySizeBits != 256) { return null; }

            // The verifier follows the header. The salt size must be 16, and the bounds check
            // covers 4 + 16 + 16 + 4 + 32 = 72 bytes.
            int v = h + headerSize;
            if (BitConverter.ToUInt32(info, v) != 16 || v + 4 + 16 + 16 + 4 + 32 > info.Length) { return null; }
            var salt = Sub(info, v + 4, 16);
            var verifier = Sub(info, v + 20, 16);
            uint verifierHashSize = BitConverter.ToUInt32(info, v + 36);
            var encryptedVerifierHash = Sub(info, v + 40, 32);
            if (verifierHashSize != 20) { return null; }

            using (var sha1 = SHA1.Create())
            {
                // SHA-1 of the salt followed by the UTF-16LE password, then 50,000
                // counter-and-hash rounds as in the Agile path.
                byte[] hash = sha1.ComputeHash(salt.Concat(Encoding.Unicode.GetBytes(password)).ToArray());
                var buf = new byte[4 + 20];
                for (int i = 0; i < 50000; i++)
                {
                    BitConverter.GetBytes(i).CopyTo(buf, 0);
                    hash.CopyTo(buf, 4);
                    hash = sha1.ComputeHash(buf);
                }
                hash = sha1.ComputeHash(hash.Concat(BitConverter.GetBytes(0)).ToArray());

                // The hash is XORed into 64-byte buffers of 0x36 and 0x5C. The key is SHA1(a)
                // followed by SHA1(b), cut to size: 16 bytes for 128 bits, or 20 + 12 for 256
                // bits.
                var a = new byte[64];
                var b = new byte[64];
                for (int i = 0; i < 64; i++) { a[i] = 0x36; b[i] = 0x5C; }
                for (int i = 0; i < hash.Length; i++) { a[i] ^= hash[i]; b[i] ^= hash[i]; }
                var key = sha1.ComputeHash(a).Concat(sha1.ComputeHash(b)).Take(keySizeBits / 8).ToArray();

                using (var ecb = NewAes(CipherMode.ECB, key, null))
                using (var dec = ecb.CreateDecryptor())
                {
                    // One ECB decryptor handles both values. The first 20 bytes of the decrypted
                    // 32-byte hash must equal SHA-1 of the decrypted verifier.
                    var v1 = dec.TransformFinalBlock(verifier, 0, 16);
                    var v2 = dec.TransformFinalBlock(encryptedVerifierHash, 0, 32);
                    return sha1.ComputeHash(v1).SequenceEqual(v2.Take(20)) ? key : null;
                }
            }
        }

        private static byte[] DecryptStandard(CompoundFile cf, byte[] info, string password)
        {
            var key = StandardKey(info, password);
            if (key == null) { return null; }

            var pkg = cf.OpenStream("EncryptedPackage").Read(0, int.MaxValue);
            if (pkg.Length < 8) { return null; }
            long origSize = BitConverter.ToInt64(pkg, 0);
            // Rounds the data down to whole blocks. For example, a 10,020-byte stream gives 10,012
            // bytes, which round down to 10,000.
            int dataLen = ((pkg.Length - 8) / BLOCK) * BLOCK;
            if (origSize < 0 || origSize > dataLen) { return null; }

            using (var ecb = NewAes(CipherMode.ECB, key, null))
            using (var dec = ecb.CreateDecryptor())
            {
                // Decrypts all data in one ECB call, then cuts the result to the length stated in
                // the prefix.
                var plain = dec.TransformFinalBlock(pkg, 8, dataLen);
                return Sub(plain, 0, (int)origSize);
            }
        }

        /// <summary>
        /// Cuts b to n bytes, or pads it with 0x36. For example, 20 bytes fitted to 32 gain twelve
        /// bytes of 0x36.
        /// </summary>
        private static byte[] Fit(byte[] b, int n)
        {
            var r = new byte[n];
            for (int i = 0; i < n; i++) { r[i] = i < b.Length ? b[i] : (byte)0x36; }
            return r;
        }

        private static byte[] Sub(byte[] b, int off, int len)
        {
            var r = new byte[len];
            Buffer.BlockCopy(b, off, r, 0, len);
            return r;
        }

        // ---------- 出力形式の部品 ----------

        private static byte[] DataSpaceVersion()
        {
            var ms = new MemoryStream();
            LpP4(ms, "Microsoft.Container.DataSpaces");
            // Each 32-bit 1 is written as bytes 01 00 00 00.
            for (int i = 0; i < 3; i++) { U32(ms, 1); }     // RL 1.0 / 書き込み 1.0 / 読み取り 1.0
            return ms.ToArray();
        }

        /// <summary>
        /// Builds one map entry that links the EncryptedPackage stream to
        /// StrongEncryptionDataSpace.
        /// </summary>
        private static byte[] DataSpaceMap()
        {
            var entry = new MemoryStream();
            // One reference component, of type 0.
            U32(entry, 1); U32(entry, 0);
            LpP4(entry, "EncryptedPackage");
            LpP4(entry, "StrongEncryptionDataSpace");

            var ms = new MemoryStream();
            U32(ms, 8);                // HeaderLength
            U32(ms, 1);                // EntryCount
            // The entry length counts its own 4 bytes. Here the entry is 8 + 36 + 56 = 100 bytes,
            // so 104 is written.
            U32(ms, (uint)entry.Length + 4);
            entry.WriteTo(ms);
            return ms.ToArray();
        }

        private static byte[] DataSpaceDefinition()
        {
            var ms = new MemoryStream();
            // Header length 8 and one transform reference.
            U32(ms, 8); U32(ms, 1);
            LpP4(ms, "StrongEncryptionTransform");
            return ms.ToArray();
        }

        private static byte[] TransformPrimary()
        {
            var guid = "{FF9A3F03-56EF-4613-BDD5-5A41C1D07246}";
            var ms = new MemoryStream();
            // The GUID has 38 characters, so this writes 4 + 8 + 76 = 88.
            U32(ms, (uint)(4 + 8 + guid.Length * 2));   // TransformLength
            U32(ms, 1);                                  // TransformType（暗号）
            LpP4(ms, guid);
            LpP4(ms, "Microsoft.Container.EncryptionTransform");
            // Three version words, written the same way as in DataSpaceVersion.
            for (int i = 0; i < 3; i++) { U32(ms, 1); }
            U32(ms, 0);  // CipherMode
            U32(ms, 0);  // CipherBlockSize
            U32(ms, 0);  // PaddingMode
            U32(ms, 4);  // HashAlgorithmID = Windows_SHA512
            return ms.ToArray();
        }

        /// <summary>
        /// BitConverter uses the machine's byte order, which is little-endian on the Windows
        /// platforms .NET runs on.
        /// </summary>
        private static void U32(Stream w, uint v) { w.Write(BitConverter.GetBytes(v), 0, 4); }

        /// <summary>
        /// Writes the UTF-16LE byte length, the bytes, then zero bytes up to a multiple of 4. For
        /// example, "StrongEncryptionDataSpace" is 50 bytes and gets 2 padding bytes.
        /// </summary>
        private static void LpP4(Stream w, string s)
        {
            var b = Encoding.Unicode.GetBytes(s);
            U32(w, (uint)b.Length);
            w.Write(b, 0, b.Length);
            for (int p = b.Length; p % 4 != 0; p++) { w.WriteByte(0); }
        }

        private static byte[] Random(int n)
        {
            // 鍵・ソルト・IV のため必ず暗号として安全な乱数源を使う。
            var b = new byte[n];
            using (var r = RandomNumberGenerator.Create()) { r.GetBytes(b); }
            return b;
        }

        private static string B64(byte[] b) { return Convert.ToBase64String(b); }

        /// <summary>
        /// Hashes all parts joined in order, so Sha512(a, b) equals SHA-512 of a followed by b.
        /// </summary>
        private static byte[] Sha512(params byte[][] parts)
        {
            using (var sha = SHA512.Create()) { return sha.ComputeHash(parts.SelectMany(p => p).ToArray()); }
        }

        /// <summary>IV = SHA-512(salt + ブロックID)・16 バイト。</summary>
        private static byte[] Iv(byte[] salt, byte[] blockKey)
        {
            // Used by Encrypt for segment and HMAC IVs. It must match the IVs DecryptAgile derives
            // with SHA-512.
            return Sha512(salt, blockKey).Take(BLOCK).ToArray();
        }

        private static byte[] Aes(byte[] key, byte[] iv, byte[] data)
        {
            // Zero-pads to whole blocks. For example, 1809 bytes become 1824 and 64 stay 64.
            var padded = new byte[((data.Length + BLOCK - 1) / BLOCK) * BLOCK];
            Buffer.BlockCopy(data, 0, padded, 0, data.Length);

            using (var aes = NewAes(CipherMode.CBC, key, iv))
            using (var enc = aes.CreateEncryptor())
            {
                return enc.TransformFinalBlock(padded, 0, padded.Length);
            }
        }

        private static byte[] AesDec(byte[] key, byte[] iv, byte[] data)
        {
            // A trailing partial block is ignored. For example, 70 bytes decrypt as 64.
            int n = (data.Length / BLOCK) * BLOCK;
            using (var aes = NewAes(CipherMode.CBC, key, iv))
            using (var dec = aes.CreateDecryptor())
            {
                return dec.TransformFinalBlock(data, 0, n);
            }
        }

    }
}
