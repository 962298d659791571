namespace FilePw
{
    /// <summary>
    /// One decrypted ledger entry with the result recorded for it (null while none was recorded).
    /// </summary>
    public sealed class LedgerRow
    {
        public string Id;
        public string Time;
        public string Op;
        public string Gen;
        public string User;
        public string Pc;
        public string File;
        public string Password;
        public string Result;
    }
}
