// Stand-in for the controller maker's firmware upgrade program, which is not part of this project.
// It only opens a window that says what it is, so that the simulator's Firmware Upgrade button runs.
namespace FirmwareUpgrade;

static class FirmwareUpgradeStandIn
{
    [STAThread]
    static void Main()
    {
        Application.EnableVisualStyles();
        var form = new Form { Text = "GD500 Firmware Upgrade (stand-in)", ClientSize = new Size(360, 80), StartPosition = FormStartPosition.CenterScreen };
        form.Controls.Add(new Label { Text = "Stand-in for the controller maker's firmware upgrade program.", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter });
        Application.Run(form);
    }
}
