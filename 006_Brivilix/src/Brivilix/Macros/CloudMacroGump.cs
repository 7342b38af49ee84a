/*
 * Shows the cloud sync state for one macro in a small gump: a status label, a button that shows
 * and toggles that macro's repeat setting, and a retry button. Every value comes from the shared
 * NativeMacroAdapter and is read again on each Update, so the gump keeps no state beyond its
 * controls.
 */
using ClassicUO.Game;
using ClassicUO.Game.Managers;
using ClassicUO.Game.UI.Controls;
using ClassicUO.Game.UI.Gumps;
using ClassicUO.Input;

namespace Brivilix.Macros;

internal sealed class CloudMacroGump : Gump
{
    private readonly NativeMacroAdapter adapter;
    private readonly Macro macro;
    private readonly Label status;
    private readonly NiceButton repeat;

    public CloudMacroGump(World world, NativeMacroAdapter adapter, Macro macro) : base(world)
    {
        this.adapter = adapter;
        this.macro = macro;
        Add(status = new Label(NativeMacroAdapter.Text(adapter.Status)));
        Add(repeat = new NiceButton(0, 30, NativeMacroAdapter.Text("Repeat") + ": " + adapter.Repeat(macro)));
        repeat.MouseUp += Repeat;
        NiceButton retry = new(0, 60, NativeMacroAdapter.Text("Retry"));
        retry.MouseUp += Retry;
        Add(retry);
    }

    public override void Update()
    {
        base.Update();
        // Read each frame, so status changes from background sync show up without rebuilding the
        // gump.
        status.Text = NativeMacroAdapter.Text(adapter.Status);
        repeat.TextLabel.Text = NativeMacroAdapter.Text("Repeat") + ": " + adapter.Repeat(macro);
    }

    private void Repeat(object s, MouseEventArgs e)
    {
        adapter.ChangeRepeat(macro);
    }

    private void Retry(object s, MouseEventArgs e)
    {
        _ = adapter.RetryAsync();
    }
}
