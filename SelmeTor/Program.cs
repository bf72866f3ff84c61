namespace SelmeTor
{
    /// <summary>
    /// Catches UI-thread exceptions and shows them in a message box instead of letting the process
    /// end; exceptions on other threads still reach the AppDomain handler below.
    /// </summary>
    internal static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);

            Application.ThreadException += (s, e) =>
                MessageBox.Show($"오류 발생:\n{e.Exception.GetType().Name}\n\n{e.Exception.Message}\n\n{e.Exception.StackTrace}",
                    "오류", MessageBoxButtons.OK, MessageBoxIcon.Error);

            AppDomain.CurrentDomain.UnhandledException += (s, e) =>
                MessageBox.Show($"치명적 오류:\n{e.ExceptionObject}",
                    "오류", MessageBoxButtons.OK, MessageBoxIcon.Error);

            ApplicationConfiguration.Initialize();
            Application.Run(new MainForm());
        }
    }
}
