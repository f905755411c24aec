namespace LANVETIA.App
{
    /// <summary>
    /// Command-line quoting for a path handed to another program (explorer.exe /select, the
    /// calibrator): the whole path becomes one argument, spaces included.
    /// </summary>
    internal static class ExplorerPath
    {
        public static string Quote(string path)
        {
            return "\"" + path + "\"";
        }
    }
}
