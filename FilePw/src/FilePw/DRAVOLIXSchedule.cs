namespace FilePw
{
    // Common task presence result
    internal enum TaskPresence { None, Dravolix, Other }

    // Schedule kind (normalized)
    internal enum ScheduleKind { Daily, Weekly, Monthly }
}
