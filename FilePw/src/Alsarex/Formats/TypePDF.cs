/*
 * PDF passwords through PDFsharp. The document is saved beside the target with AES-256 and the
 * new password as both user and owner password, or with no encryption; the copy is checked and
 * then swapped in through FPMain.ReplaceWithBackup, which keeps the backup that /b: asks for.
 */
using System;
using System.IO;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Alsarex.Shared;
using FilePw;
using MultiCommon;

namespace Alsarex.Formats
{
    internal static class TypePDF
    {
        public static string[] SetPasswordByType(string fileName, string passwordVal)
        {
            // Only a file with no password goes on. Rewrite gets a null old password, so the file
            // is opened without one.
            return PasswordState.RefuseUnlessOpen(() => FastCheck.Check(fileName, DRAVOLIXPrm.PD_ENG))
                ?? Rewrite(fileName, null, passwordVal);
        }

        /// <summary>
        /// A null newPassword removes the password.
        /// </summary>
        public static string[] ChangePasswordByType(string fileName, string oldPassword, string newPassword)
        {
            // There is no state check here. The old password decides, and a wrong one gives
            // FPMain.ChangeWrongPassword.
            return Rewrite(fileName, oldPassword, newPassword);
        }

        private static PdfDocument Open(byte[] data, string password, PdfDocumentOpenMode mode)
        {
            // Parsing from a copy in memory keeps the original file closed while the temporary
            // file is written and swapped in.
            MemoryStream ms = new MemoryStream(data);
            return password == null ? PdfReader.Open(ms, mode) : PdfReader.Open(ms, password, mode);
        }

        private static string[] Rewrite(string fileName, string oldPassword, string newPassword)
        {
            string tmp = FPMain.ChangeTempName(fileName);
            try
            {
                byte[] data = File.ReadAllBytes(fileName);
                int pages;
                PdfDocument doc;
                try { doc = Open(data, oldPassword, PdfDocumentOpenMode.Modify); }
                catch (PdfReaderException) when (oldPassword != null) { return FPMain.ChangeWrongPassword(); }
                using (doc)
                {
                    // The page count is kept to compare with the rewritten copy.
                    pages = doc.PageCount;
                    if (newPassword == null)
                    {
                        doc.SecurityHandler.SetEncryptionToNoneAndResetPasswords();
                    }
                    else
                    {
                        doc.SecuritySettings.UserPassword = newPassword;
                        // The same password is set as user and owner password, so the one password
                        // both opens the file and controls its permissions.
                        doc.SecuritySettings.OwnerPassword = newPassword;
                        doc.SecurityHandler.SetEncryptionToV5(true);
                    }
                    doc.Save(tmp);
                }

                // For verification, the fast check must report the expected state, and the copy
                // must reopen with the new password (or none) with the same page count. Any
                // failure throws, the catch reports RET_ERROR, and the original is not replaced.
                string[] judge = FastCheck.Check(tmp, DRAVOLIXPrm.PD_ENG);
                int expected = newPassword == null ? FPMain.RET_UNPROTECT : FPMain.RET_PROTECT;
                using (PdfDocument back = Open(File.ReadAllBytes(tmp), newPassword, PdfDocumentOpenMode.Import))
                {
                    if (judge == null || int.Parse(judge[0]) != expected || back.PageCount != pages)
                        throw new InvalidDataException(CultureControl.GetResString("CLS_ALL_MSG_PDF_VERIFYFAIL"));
                }
                return FPMain.ReplaceWithBackup(tmp, fileName);
            }
            catch (Exception ex)
            {
                FPOther.DebugLog(ex.HResult, "TypePDF: " + ex.Message + " -> " + fileName);
                return new string[] { FPMain.RET_ERROR.ToString(), ex.Message.Replace('\n', ' ') };
            }
            finally
            {
                // Runs on every path and clears any temporary copy left by an early return or a
                // failure.
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
            }
        }
    }
}
