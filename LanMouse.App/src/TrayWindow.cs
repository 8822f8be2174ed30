namespace LanMouse.App;

/// <summary>
/// A window of the tray program: the person's close only hides it, so its state survives and the
/// tray can show it again (the wizard too). Exit sets AllowExit first, and Windows shutting down
/// closes it for real.
/// </summary>
internal class TrayWindow : ThemedForm
{
    internal bool AllowExit { get; set; }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        if (!AllowExit && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            Hide();
        }
        base.OnFormClosing(e);
    }
}
