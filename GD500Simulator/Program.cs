namespace GD500Simulator;

static class Program
{
    [STAThread]
    static void Main()
    {
        // Registers code-page encodings, which .NET does not provide out of the box.
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
#if NET
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
#endif
        Application.Run(new MainForm());
    }
}
