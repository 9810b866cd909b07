namespace IxreDex
{
    /// <summary>
    /// Reaches the running add-in from anywhere in it.
    /// </summary>
    internal static class Globals
    {
        internal static ThisAddIn ThisAddIn { get; set; }
    }
}
