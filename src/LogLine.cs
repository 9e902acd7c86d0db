namespace ItemManiaAutoRelist
{
    /// <summary>
    /// One time-stamped log line. AccountIndex is -1 for a line that belongs to no account.
    /// </summary>
    internal sealed class LogLine
    {
        internal readonly string Text;
        internal readonly int AccountIndex;

        internal LogLine(string text, int accountIndex)
        {
            Text = text;
            AccountIndex = accountIndex;
        }
    }
}
