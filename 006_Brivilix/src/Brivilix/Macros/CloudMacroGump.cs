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

    public override void Update()
    {
        base.Update();
        // Refreshed every frame, so status and repeat text follow adapter changes and language
        // without events.
        status.Text = NativeMacroAdapter.Text(adapter.Status);
        repeat.TextLabel.Text = NativeMacroAdapter.Text("Repeat") + ": " + adapter.Repeat(macro);
    }

    private void Repeat(object s, MouseEventArgs e)
    {
        adapter.ChangeRepeat(macro);
    }

    private void Retry(object s, MouseEventArgs e)
    {
        // Not awaited, so the click handler never blocks on the request.
        _ = adapter.RetryAsync();
    }
}
