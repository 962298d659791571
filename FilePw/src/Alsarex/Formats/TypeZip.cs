/*
 * ZIP passwords through DotNetZip. Every entry is copied into a new archive written beside the
 * target, with AES-256 and the new password or with no encryption; the copy is checked again and
 * then swapped in through FPMain.ReplaceWithBackup, which keeps the backup that /b: asks for.
 */
using System;
using System.IO;
using Ionic.Zip;
using Alsarex.Shared;
using FilePw;
using MultiCommon;

namespace Alsarex.Formats
{
    internal static class TypeZip
    {
        /// <summary>
        /// The first encrypted entry makes the archive protected. An archive with no encrypted
        /// entry, including an empty one, counts as open.
        /// </summary>
        public static string[] CheckPasswordByType(string fileName)
        {
            try
            {
                using (ZipFile zip = ZipFile.Read(fileName))
                {
                    foreach (ZipEntry e in zip)
                        if (e.UsesEncryption) return new string[] { FPMain.RET_PROTECT.ToString(), "" };
                }
                return new string[] { FPMain.RET_UNPROTECT.ToString(), "" };
            }
            catch (ZipException)
            {
                // A ZipException means DotNetZip could not read the file as an archive, which maps
                // to RET_BAD_FILE. Other failures give RET_ERROR with the message on one line.
                return new string[] { FPMain.RET_BAD_FILE.ToString(), CultureControl.GetResString("CLS_ALL_MSG_NOTZIPFILE") };
            }
            catch (Exception ex)
            {
                return new string[] { FPMain.RET_ERROR.ToString(), ex.Message.Replace('\n', ' ') };
            }
        }

        public static string[] SetPasswordByType(string fileName, string passwordVal)
        {
            // The fast check is tried first. When it returns null, the full DotNetZip read
            // decides.
            return PasswordState.RefuseUnlessOpen(() => FastCheck.Check(fileName, DRAVOLIXPrm.ZP_ENG) ?? CheckPasswordByType(fileName))
                ?? Rewrite(fileName, null, passwordVal);
        }

        /// <summary>
        /// A null newPassword removes the password.
        /// </summary>
        public static string[] ChangePasswordByType(string fileName, string oldPassword, string newPassword)
        {
            return Rewrite(fileName, oldPassword, newPassword);
        }

        private static string[] Rewrite(string fileName, string oldPassword, string newPassword)
        {
            string tmp = FPMain.ChangeTempName(fileName);
            try
            {
                using (ZipFile src = ZipFile.Read(fileName))
                using (ZipFile dst = new ZipFile())
                {
                    // The source archive's alternate encoding is kept, and it is used only for
                    // entry names that need it.
                    dst.AlternateEncoding = src.AlternateEncoding;
                    dst.AlternateEncodingUsage = ZipOption.AsNecessary;
                    foreach (ZipEntry e in src)
                    {
                        // Directory entries are recreated by name only; they carry no data and no
                        // password.
                        if (e.IsDirectory)
                        {
                            dst.AddDirectoryByName(e.FileName);
                            continue;
                        }
                        byte[] data;
                        try { data = Extract(e, oldPassword); }
                        catch (BadPasswordException) { return FPMain.ChangeWrongPassword(); }
                        ZipEntry n = dst.AddEntry(e.FileName, data);
                        n.LastModified = e.LastModified;
                        // Each file entry gets the password and AES-256 separately. With a null
                        // newPassword, entries are stored unencrypted.
                        if (newPassword != null)
                        {
                            n.Password = newPassword;
                            n.Encryption = EncryptionAlgorithm.WinZipAes256;
                        }
                    }
                    dst.Save(tmp);
                }
                // Verify throws on any mismatch, which lands in the catch as RET_ERROR before the
                // original is replaced.
                Verify(tmp, fileName, oldPassword, newPassword);
                return FPMain.ReplaceWithBackup(tmp, fileName);
            }
            catch (Exception ex)
            {
                FPOther.DebugLog(ex.HResult, "TypeZip: " + ex.Message + " -> " + fileName);
                return new string[] { FPMain.RET_ERROR.ToString(), ex.Message.Replace('\n', ' ') };
            }
            finally
            {
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
            }
        }

        private static byte[] Extract(ZipEntry e, string password)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                // Unencrypted entries are extracted without a password, so the same call serves
                // both the original and the rewritten archive.
                if (e.UsesEncryption) e.ExtractWithPassword(ms, password);
                else e.Extract(ms);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// The new archive must read as protected (or open) and give back every entry unchanged.
        /// </summary>
        private static void Verify(string tmp, string fileName, string oldPassword, string newPassword)
        {
            string[] judge = FastCheck.Check(tmp, DRAVOLIXPrm.ZP_ENG);
            int expected = newPassword == null ? FPMain.RET_UNPROTECT : FPMain.RET_PROTECT;
            // A null from the fast check fails verification.
            bool ok = judge != null && int.Parse(judge[0]) == expected;
            using (ZipFile a = ZipFile.Read(fileName))
            using (ZipFile b = ZipFile.Read(tmp))
            {
                // The counts include directory entries, so a lost directory fails here even though
                // directories are skipped below.
                ok = ok && a.Count == b.Count;
                foreach (ZipEntry e in a)
                {
                    if (!ok) break;
                    if (e.IsDirectory) continue;
                    // Entries are matched by name. Each file's bytes, read from the original with
                    // the old password and from the copy with the new one, must be identical.
                    // Example: a three-entry archive with one directory compares two files.
                    ZipEntry n = b[e.FileName];
                    ok = n != null && System.Linq.Enumerable.SequenceEqual(Extract(e, oldPassword), Extract(n, newPassword));
                }
            }
            if (!ok) throw new InvalidDataException(CultureControl.GetResString("CLS_ALL_MSG_CHG_VERIFYFAIL"));
        }
    }
}
