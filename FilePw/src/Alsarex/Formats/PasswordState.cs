/*
 * The check that comes before a password is set on a ZIP or a PDF: only a file that has no
 * password yet goes on.
 */
using System;
using FilePw;
using MultiCommon;

namespace Alsarex.Formats
{
    internal static class PasswordState
    {
        /// <summary>
        /// Null when check finds no password, so the caller may set one; otherwise the result to
        /// return: RET_ALREADY_SET for a protected file, RET_ERROR for a read error, or the
        /// check's own result.
        /// </summary>
        internal static string[] RefuseUnlessOpen(Func<string[]> check)
        {
            string[] state;
            try { state = check(); }
            catch (Exception ex) { return new string[] { FPMain.RET_ERROR.ToString(), ex.Message.Replace('\n', ' ') }; }
            int code = int.Parse(state[0]);
            if (code == FPMain.RET_PROTECT)
                return new string[] { FPMain.RET_ALREADY_SET.ToString(), CultureControl.GetResString("CLS_ALL_MSG_ALREADY_READPW") };
            return code == FPMain.RET_UNPROTECT ? null : state;
        }
    }
}
