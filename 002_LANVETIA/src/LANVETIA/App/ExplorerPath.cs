namespace LANVETIA.App
{
    /// <summary>
    /// Command-line quoting for a path handed to another program (explorer.exe, the calibrator,
    /// the RAW converter): the whole path becomes one argument, spaces included. Inner quotes are
    /// escaped and backslashes before the closing quote doubled, so "C:\out\" stays one folder.
    /// </summary>
    internal static class ExplorerPath
    {
        public static string Quote(string path)
        {
            string text = path ?? "";
            int slashes = text.Length - text.TrimEnd('\\').Length;
            return "\"" + text.Replace("\"", "\\\"") + new string('\\', slashes) + "\"";
        }
    }
}
