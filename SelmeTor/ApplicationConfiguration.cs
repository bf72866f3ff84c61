namespace SelmeTor
{
    /// <summary>
    /// The start-up settings that the .NET WinForms SDK would generate; net48 has no generator.
    /// </summary>
    internal static class ApplicationConfiguration
    {
        public static void Initialize()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
        }
    }
}
