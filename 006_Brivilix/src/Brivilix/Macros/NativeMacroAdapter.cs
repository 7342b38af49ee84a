/*
 * Keeps the client's native macro list and a cloud-held MacroDocument in step in both directions,
 * with MacroSyncClient owning the stored document and its saving. Each Poll serializes every
 * native Macro to XML, exports the action codes and key, mouse or wheel bindings into a document,
 * and queues the difference from the last projected document. When the service's document changes
 * and nothing is running, being edited or being imported, Project rebuilds the native macros and
 * button gumps from it through Build. A dictionary from native Macro instances to document ids
 * links the two sides and is remapped whenever the service's identity revision changes. Actions
 * the native runtime cannot express stay untouched in the document, are built natively as a None
 * placeholder and are refused by Prepare.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using ClassicUO.Game;
using ClassicUO.Game.Managers;
using ClassicUO.Game.UI.Gumps;
using ClassicUO.Utility.Logging;

namespace Brivilix.Macros;

/// <summary>
/// Bridges ClassicUO's unchanged macro XML serializer, native runtime, and binding controls to
/// the cloud model. Native execution remains authoritative on this computer; the cloud connection
/// only replaces where the current roster comes from and where future edits are saved.
/// </summary>
internal sealed class NativeMacroAdapter : IDisposable
{
    /// <summary>
    /// Set by the constructor and cleared by Dispose only while it still points at the disposing
    /// instance.
    /// </summary>
    public static NativeMacroAdapter? Current;
    private readonly MacroManager manager;
    private readonly IMacroJson json;
    private readonly World world;
    private readonly MacroSyncClient service;
    private readonly bool touch;
    private readonly string backup;
    /// <summary>
    /// Keyed by Macro object reference, so a rebuilt macro with the same name gets no id until it
    /// is mapped again.
    /// </summary>
    private readonly Dictionary<Macro, string> identities = new();
    /// <summary>
    /// The document the native state was last exported to or projected from; Export uses it as the
    /// basis and Queue as the old side of each change.
    /// </summary>
    private MacroDocument? projected;
    /// <summary>
    /// Serialized form of the last projected document, compared against the service's document so
    /// an unchanged document is not projected again.
    /// </summary>
    private string? applied;
    /// <summary>
    /// Last identity revision adopted from the service; -1 before any adoption.
    /// </summary>
    private int identityRevision = -1;
    /// <summary>
    /// Throttle time for Poll; Capture resets it to force an immediate pass.
    /// </summary>
    private DateTime nextPoll;
    private bool disposed;

    public bool Ready => service.Ready;
    public string? Error { get; private set; }
    /// <summary>
    /// A save error takes precedence over the service's own status text.
    /// </summary>
    public string Status => Error == null ? service.Status : "Could not save: " + Error;
    internal static string Text(string source) => ClassicUO.Utility.Localization.ClientLocale.Text(source);

    /// <summary>
    /// Existing native macros are exported once as the basis before any cloud document is
    /// projected, and that basis is handed to StartAsync without awaiting it.
    /// </summary>
    public NativeMacroAdapter(World context, MacroManager macros, string directory, string user, string shard, uint serial, IMacroJson codec, Func<string, MacroMutation, CancellationToken, Task<MacroResponse>> request, bool touchButtons, string legacyPath, bool legacyPresent)
    {
        world = context;
        manager = macros;
        json = codec;
        touch = touchButtons;
        service = new MacroSyncClient(directory, user, shard, serial, codec, request);
        // A per-user, per-shard, per-serial copy of the legacy macro file, written only the first
        // time, so later starts never overwrite it.
        backup = Path.Combine(directory, user, shard, serial + ".legacy.xml");
        if (legacyPresent && File.Exists(legacyPath) && !File.Exists(backup))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(backup)!);
            File.Copy(legacyPath, backup);
        }

        MacroDocument basis = Export(new MacroDocument());
        projected = basis;
        Current = this;
        // When the service already holds a document, it replaces the native macros at once.
        if (service.Ready)
            Project(service.Document!);
        service.StartAsync(basis, legacyPresent);
    }

    /// <summary>
    /// Maps three native enum names to their document spellings: MSC_NONE becomes None, and the
    /// other two become their corrected spellings; every other name passes through.
    /// </summary>
    private static string Canonical(string name)
    {
        return name == nameof(MacroSubType.MSC_NONE) ? "None" : name == "CleanceByFire" ? "CleanseByFire" : name == "ArcaneEmpowermen" ? "ArcaneEmpowerment" : name;
    }

    /// <summary>
    /// Linear scan of the enum comparing canonical names, so a document name like "None" finds
    /// MSC_NONE; on no match the code is 0 and the result false.
    /// </summary>
    private static bool EnumCode<T>(string name, out int value) where T : struct, Enum
    {
        foreach (T item in Enum.GetValues<T>())
        {
            if (Canonical(Enum.GetName(item)!) == name)
            {
                value = Convert.ToInt32(item);
                return true;
            }
        }

        value = 0;
        return false;
    }

    /// <summary>
    /// Round-trips the macro through its own Save method and reparses the text, giving an element
    /// whose attributes hold the binding and whose actions/action children hold code, subcode and
    /// text.
    /// </summary>
    private XmlElement Xml(Macro macro)
    {
        StringBuilder text = new();
        using (XmlTextWriter writer = new(new StringWriter(text)))
            macro.Save(writer);

        XmlDocument document = new();
        document.LoadXml(text.ToString());
        return document.DocumentElement!;
    }

    /// <summary>
    /// True only when every action maps to a native type and option with no object attached; a
    /// macro with no actions passes.
    /// </summary>
    private static bool Supported(SavedMacro macro)
    {
        foreach (MacroAction action in macro.actions)
        {
            // An action that carries an object, or whose type is INVALID or the document-only name
            // UseObject, cannot be run natively.
            if (!NativeType(action.type, out int code) || action.type == "INVALID" || action.@object != null)
                return false;

            int subCode = 0, bound = 0, bars = 0;
            if (action.option != null && !EnumCode<MacroSubType>(action.option, out subCode))
                return false;

            // GetBoundByCode reports how many sub-types the type accepts and where they start; for
            // instance with bound 4 and bars 20, only sub-codes 20 through 23 pass.
            Macro.GetBoundByCode((MacroType)code, ref bound, ref bars);
            if (bound > 0 && (action.option == null || subCode < bars || subCode >= bars + bound) || bound == 0 && action.option != null)
                return false;

            // Text is accepted only on action types whose native object holds a string.
            if (!string.IsNullOrEmpty(action.text) && !Macro.Create((MacroType)code).HasString())
                return false;
        }

        return true;
    }

    /// <summary>
    /// The document names the native UseObject type "UseConsumable"; a document action literally
    /// typed UseObject is rejected rather than mapped.
    /// </summary>
    private static bool NativeType(string canonical, out int code)
    {
        if (canonical == "UseObject")
        {
            code = 0;
            return false;
        }

        return EnumCode<MacroType>(canonical == "UseConsumable" ? "UseObject" : canonical, out code);
    }

    /// <summary>
    /// Builds a fresh document from the native macros, starting from copies of the basis bindings
    /// so touch and non-keyboard bindings survive.
    /// </summary>
    private MacroDocument Export(MacroDocument basis)
    {
        MacroDocument document = new()
        {
            bindings = service.Copy(basis.bindings)
        };

        foreach (SavedMacro old in basis.macros)
        {
            // Only the first keyboard-expressible combo per basis macro is removed here, since the
            // native side holds one binding per macro and re-adds it below.
            string? key = basis.bindings.keyboard.FirstOrDefault(p => p.Value == old.id && KeyboardSupported(p.Key)).Key;
            if (key != null)
                document.bindings.keyboard.Remove(key);
        }

        foreach (Macro macro in manager.GetAllMacros())
        {
            if (!identities.TryGetValue(macro, out string? id))
            {
                // A macro seen for the first time takes the id of a basis macro with the same
                // name, otherwise a new GUID.
                id = basis.macros.FirstOrDefault(m => m.name == macro.Name)?.id ?? Guid.NewGuid().ToString();
                identities[macro] = id;
            }

            SavedMacro? old = basis.macros.FirstOrDefault(m => m.id == id);
            SavedMacro saved;
            // A macro the native side cannot represent is copied unchanged so its unsupported
            // actions are not lost by the round trip.
            if (old != null && !Supported(old))
            {
                saved = service.Copy(old);
            }
            else
            {
                // The repeat count is not stored natively, so it is carried over from the basis,
                // defaulting to 1.
                saved = new SavedMacro { id = id, name = macro.Name.Trim(), repeat = old?.repeat ?? 1 };

                int i = 0;
                foreach (XmlElement element in Xml(macro).SelectNodes("actions/action")!)
                {
                    int code = int.Parse(element.GetAttribute("code"), CultureInfo.InvariantCulture);
                    int subCode = int.Parse(element.GetAttribute("subcode"), CultureInfo.InvariantCulture);
                    // Codes outside the enum become "Unknown" and keep their raw numbers below, so
                    // nothing is dropped silently.
                    string type = Canonical(Enum.GetName(typeof(MacroType), code) ?? "Unknown");
                    if (type == nameof(MacroType.UseObject))
                        type = "UseConsumable";

                    // Sub-code 0 means no option.
                    string? option = subCode == 0 ? null : Canonical(Enum.GetName(typeof(MacroSubType), subCode) ?? "Unknown");
                    string text = element.GetAttribute("text");
                    MacroAction action = new() { type = type, option = option, text = text };
                    if (type == "Unknown" || option == "Unknown")
                        action.raw = new() { ["client"] = "native", ["code"] = code, ["subCode"] = subCode };

                    // When the action at the same index matches in type, option, text and object,
                    // the stored action is reused so any extra fields it carries are kept.
                    if (old != null && i < old.actions.Count)
                    {
                        MacroAction item = old.actions[i];
                        if (item.type == action.type && item.option == action.option && item.text == action.text &&
                            ((item.@object == null && action.@object == null) || (item.@object != null && action.@object != null && item.@object.serial == action.@object.serial)))
                        {
                            action = service.Copy(item);
                        }
                    }

                    saved.actions.Add(action);
                    i++;
                }

                // An unchanged action list keeps the old list wholesale.
                if (old != null && service.SameActions(old.actions, saved.actions))
                    saved.actions = service.Copy(old.actions);
            }

            document.macros.Add(saved);
            // Assigning by combo means two macros bound to the same combo leave it on whichever is
            // exported later.
            string? binding = Binding(Xml(macro));
            if (binding != null)
                document.bindings.keyboard[binding] = id;
        }

        // Touch bindings follow which macro buttons are on screen: hidden ones lose their slot,
        // and new ones take the lowest free numeric slot, e.g. with "1" and "3" taken a new button
        // gets "2".
        if (touch)
        {
            List<string> visible = UIManager.Gumps.OfType<MacroButtonGump>()
                .Where(g => g._macro != null && identities.ContainsKey(g._macro))
                .Select(g => identities[g._macro!])
                .Distinct()
                .ToList();
            foreach (string key in document.bindings.touch.Where(p => !visible.Contains(p.Value)).Select(p => p.Key).ToArray())
                document.bindings.touch.Remove(key);

            foreach (string id in visible)
            {
                if (!document.bindings.touch.ContainsValue(id))
                {
                    int slot = 1;
                    while (document.bindings.touch.ContainsKey(slot.ToString()))
                        slot++;
                    document.bindings.touch[slot.ToString()] = id;
                }
            }
        }

        return document;
    }

    private static string? Binding(XmlElement macro)
    {
        // Modifiers are always written in CTRL, ALT, SHIFT order, the order KeyboardSupported and
        // SetBinding strip them in.
        string prefix = (macro.GetAttribute("ctrl") == "True" ? "CTRL+" : "") +
            (macro.GetAttribute("alt") == "True" ? "ALT+" : "") +
            (macro.GetAttribute("shift") == "True" ? "SHIFT+" : "");
        if (macro.GetAttribute("wheelscroll") == "True")
            return prefix + (macro.GetAttribute("wheelup") == "True" ? "WHEELUP" : "WHEELDOWN");

        // An out-of-range mouse value has no enum name, so it fails the pattern and falls through
        // to the key check.
        if (int.TryParse(macro.GetAttribute("mousebutton"), out int mouse)
            && Enum.GetName(typeof(ClassicUO.Input.MouseButtonType), Enum.ToObject(typeof(ClassicUO.Input.MouseButtonType), mouse)) is { } mouseName and not "None")
        {
            return prefix + (mouseName == "XButton1" ? "MOUSEBACK" : mouseName == "XButton2" ? "MOUSEFORWARD" : "MOUSE" + mouseName.ToUpperInvariant());
        }

        // A key of 0 means the macro is unbound.
        int value = int.Parse(macro.GetAttribute("key")!, CultureInfo.InvariantCulture);
        if (value == 0)
            return null;

        // Drops the five-character SDL prefix, so SDLK_RETURN becomes RETURN and then ENTER.
        string? keyName = Enum.GetName(typeof(SDL.SDL_Keycode), Enum.ToObject(typeof(SDL.SDL_Keycode), value));
        return keyName == null ? null : prefix + DomKey(keyName[5..].ToUpperInvariant());
    }

    /// <summary>
    /// Turns SDL key names into browser-style key strings; several SDL names share a character, so
    /// reverse lookups take the first matching keycode.
    /// </summary>
    private static readonly Dictionary<string, string> KeyNames = new()
    {
        ["RETURN"] = "ENTER", ["SPACE"] = " ", ["UP"] = "ARROWUP", ["DOWN"] = "ARROWDOWN", ["LEFT"] = "ARROWLEFT",
        ["RIGHT"] = "ARROWRIGHT", ["EXCLAIM"] = "!", ["QUOTEDBL"] = "\"", ["DBLAPOSTROPHE"] = "\"", ["HASH"] = "#",
        ["DOLLAR"] = "$", ["PERCENT"] = "%", ["AMPERSAND"] = "&", ["QUOTE"] = "'", ["APOSTROPHE"] = "'", ["LEFTPAREN"] = "(",
        ["RIGHTPAREN"] = ")", ["ASTERISK"] = "*", ["MULTIPLY"] = "*", ["PLUS"] = "+", ["COMMA"] = ",", ["MINUS"] = "-",
        ["PERIOD"] = ".", ["DECIMAL"] = ".", ["SLASH"] = "/", ["DIVIDE"] = "/", ["COLON"] = ":", ["SEMICOLON"] = ";",
        ["LESS"] = "<", ["EQUALS"] = "=", ["GREATER"] = ">", ["QUESTION"] = "?", ["AT"] = "@", ["LEFTBRACKET"] = "[",
        ["BACKSLASH"] = "\\", ["RIGHTBRACKET"] = "]", ["CARET"] = "^", ["UNDERSCORE"] = "_", ["BACKQUOTE"] = "`", ["GRAVE"] = "`"
    };

    /// <summary>
    /// Numeric-keypad names recurse on the rest, so KP_PLUS becomes "NUMPAD +" and KP_ENTER "NUMPAD
    /// ENTER"; unlisted names pass through unchanged.
    /// </summary>
    private static string DomKey(string key)
    {
        return key.StartsWith("KP_") ? "NUMPAD " + DomKey(key[3..]) : KeyNames.GetValueOrDefault(key, key);
    }

    /// <summary>
    /// A combo counts only if this client can bind it; modifiers in another order fail, e.g.
    /// "ALT+CTRL+X" strips ALT+ and leaves "CTRL+X", which matches no key.
    /// </summary>
    private static bool KeyboardSupported(string combo)
    {
        foreach (string modifier in new[] { "CTRL", "ALT", "SHIFT" })
        {
            if (combo.StartsWith(modifier + "+", StringComparison.Ordinal))
                combo = combo[(modifier.Length + 1)..];
        }

        if (combo is "MOUSELEFT" or "MOUSEMIDDLE" or "MOUSERIGHT" or "MOUSEBACK" or "MOUSEFORWARD" or "WHEELUP" or "WHEELDOWN")
            return true;

        // Builds each keycode's name exactly as Binding does and compares.
        return Enum.GetNames(typeof(SDL.SDL_Keycode)).Any(name => DomKey(name[5..].ToUpperInvariant()) == combo);
    }

    private static void SetBinding(XmlElement element, string? combo)
    {
        // Every binding attribute is reset first, so a null or unmatched combo leaves the macro
        // unbound.
        element.SetAttribute("key", "0");
        element.SetAttribute("alt", "False");
        element.SetAttribute("ctrl", "False");
        element.SetAttribute("shift", "False");
        element.SetAttribute("mousebutton", "0");
        element.SetAttribute("wheelscroll", "False");
        element.SetAttribute("wheelup", "False");
        if (combo == null)
            return;

        // Each modifier sets its lowercase attribute, matching the "ctrl", "alt" and "shift" names
        // Binding reads.
        foreach (string modifier in new[] { "CTRL", "ALT", "SHIFT" })
        {
            if (combo.StartsWith(modifier + "+", StringComparison.Ordinal))
            {
                element.SetAttribute(modifier.ToLowerInvariant(), "True");
                combo = combo[(modifier.Length + 1)..];
            }
        }

        // An unknown MOUSE name matches no button and leaves the macro unbound.
        if (combo.StartsWith("MOUSE"))
        {
            foreach (ClassicUO.Input.MouseButtonType button in Enum.GetValues<ClassicUO.Input.MouseButtonType>())
            {
                if ((button.ToString() == "XButton1" ? "MOUSEBACK" : button.ToString() == "XButton2" ? "MOUSEFORWARD" : "MOUSE" + button.ToString().ToUpperInvariant()) == combo)
                {
                    element.SetAttribute("mousebutton", ((int)button).ToString());
                    return;
                }
            }
        }
        else if (combo is "WHEELUP" or "WHEELDOWN")
        {
            element.SetAttribute("wheelscroll", "True");
            element.SetAttribute("wheelup", (combo == "WHEELUP").ToString());
        }
        else
        {
            // The first keycode whose converted name matches wins, which resolves the shared names
            // in KeyNames.
            foreach (SDL.SDL_Keycode key in Enum.GetValues<SDL.SDL_Keycode>())
            {
                if (DomKey(Enum.GetName(key)![5..].ToUpperInvariant()) == combo)
                {
                    element.SetAttribute("key", Convert.ToInt64(key).ToString());
                    return;
                }
            }
        }
    }

    /// <summary>
    /// Produces the element Macro.Load reads, with the actions written repeat times in a row.
    /// </summary>
    private XmlElement Build(SavedMacro saved, MacroDocument document, int repeat = 1)
    {
        XmlDocument xml = new();
        XmlElement root = xml.CreateElement("macro");
        xml.AppendChild(root);
        root.SetAttribute("name", saved.name);
        // Only the first keyboard-expressible combo for this id is applied.
        SetBinding(root, document.bindings.keyboard.FirstOrDefault(p => p.Value == saved.id && KeyboardSupported(p.Key)).Key);
        XmlElement actions = xml.CreateElement("actions");
        root.AppendChild(actions);

        bool supported = Supported(saved);
        for (int iteration = 0; iteration < repeat; iteration++)
        {
            // An unsupported macro gets one None action per iteration in place of its stored
            // actions.
            List<MacroAction> source = supported ? saved.actions : new() { new MacroAction { type = nameof(MacroType.None) } };
            foreach (MacroAction action in source)
            {
                // The result is not checked; a supported macro always maps, and the placeholder
                // maps to None.
                NativeType(action.type, out int code);
                // An option that does not parse falls back to sub-code 0.
                int subCode = action.option == null ? 0 : EnumCode<MacroSubType>(action.option, out int found) ? found : 0;
                XmlElement element = xml.CreateElement("action");
                element.SetAttribute("code", code.ToString());
                element.SetAttribute("subcode", subCode.ToString());
                MacroObject shape = Macro.Create((MacroType)code);
                // submenutype and the presence of text follow the native object for that type.
                element.SetAttribute("submenutype", shape.SubMenuType.ToString());
                if (shape.HasString())
                    element.SetAttribute("text", action.text ?? "");
                actions.AppendChild(element);
            }
        }

        return root;
    }

    /// <summary>
    /// Replaces every native macro and button gump with ones built from the document, keeping
    /// on-screen button positions.
    /// </summary>
    private void Project(MacroDocument document)
    {
        // A button keeps its current id if the document still has it, otherwise it is matched by
        // name; unmatched buttons are dropped.
        List<(string? id, int X, int Y)> pinned = UIManager.Gumps.OfType<MacroButtonGump>()
            .Where(g => g._macro != null)
            .Select(g => (
                id: identities.ContainsKey(g._macro!) && document.macros.Any(m => m.id == identities[g._macro!]) ? identities[g._macro!] : document.macros.FirstOrDefault(m => m.name == g._macro!.Name)?.id,
                g.X,
                g.Y))
            .Where(p => p.id != null)
            .ToList();

        // When several buttons show one macro, the first button's position is kept for touch
        // layout.
        Dictionary<string, int[]> pins = pinned.GroupBy(p => p.id!).ToDictionary(g => g.Key, g => new[] { g.First().X, g.First().Y });
        foreach (MacroButtonGump gump in UIManager.Gumps.OfType<MacroButtonGump>().ToArray())
            gump.Dispose();

        // Identities are cleared with the macros because every Macro object is replaced.
        manager.Clear();
        identities.Clear();
        foreach (SavedMacro saved in document.macros)
        {
            Macro macro = new(saved.name);
            macro.Load(Build(saved, document));
            manager.PushToBack(macro);
            identities[macro] = saved.id;
        }

        // Without touch layout, each pinned button is recreated at its old spot, one per former
        // button.
        if (!touch)
            foreach (var pin in pinned)
            {
                Macro? macro = manager.GetAllMacros().FirstOrDefault(m => identities[m] == pin.id);
                if (macro != null)
                    UIManager.Add(new MacroButtonGump(world, macro, pin.X, pin.Y));
            }

        // Touch slots are placed in ordinal key order, so "10" comes before "2".
        if (touch)
            foreach (KeyValuePair<string, string> pair in document.bindings.touch.OrderBy(p => p.Key, StringComparer.Ordinal))
            {
                Macro? macro = manager.GetAllMacros().FirstOrDefault(m => identities[m] == pair.Value);
                if (macro != null)
                {
                    // The grid position is the key's place in the dictionary's own key order, not
                    // in the sorted order above.
                    int index = Array.IndexOf(document.bindings.touch.Keys.ToArray(), pair.Key);
                    int width = ClassicUO.Client.Game.Window.ClientBounds.Width, height = ClassicUO.Client.Game.Window.ClientBounds.Height;
                    // Buttons sit on a 94 by 50 grid; at width 1000 there are 980 / 94 = 10
                    // columns, so index 12 lands at x 198, y 130.
                    int columns = Math.Max(1, (width - 20) / 94);
                    int x = 10 + (index % columns) * 94;
                    int y = 80 + (index / columns) * 50;
                    if (pins.TryGetValue(identities[macro], out int[]? pin))
                    {
                        x = pin[0];
                        y = pin[1];
                    }

                    // Keeps each button fully inside the window, whether placed by grid or by pin.
                    x = Math.Max(0, Math.Min(x, width - 88));
                    y = Math.Max(0, Math.Min(y, height - 44));
                    UIManager.Add(new MacroButtonGump(world, macro, x, y));
                }
            }

        projected = service.Copy(document);
        // Recorded after projecting so the next Poll sees this document as already applied.
        applied = json.Serialize(document);
    }

    /// <summary>
    /// Drives synchronization; call it regularly, and pass editorOpen while the macro editor is
    /// shown so edits are exported without being overwritten.
    /// </summary>
    public void Poll(bool editorOpen)
    {
        // The service ticks on every call, even when the export pass is throttled.
        service.Tick();
        if (disposed || (DateTime.UtcNow < nextPoll && !editorOpen))
            return;

        // Export runs at most every 75 ms unless the editor is open.
        nextPoll = DateTime.UtcNow.AddMilliseconds(75);
        if (!Ready)
            return;

        try
        {
            // Ids must be resolved first so Export and Queue compare against current ids.
            AdoptIdentities();
            MacroDocument document = Export(projected!);
            service.Queue(projected!, document);
            projected = document;
            MacroDocument present = service.Document!;
            // Remote changes are held back while a macro runs, the editor is open or an import is
            // under way, and re-checked on later polls.
            if (!manager.PlatformMacroRunning && !editorOpen && !service.Importing && json.Serialize(present) != applied)
                Project(present);
            Error = null;
        }
        catch (Exception ex)
        {
            // A repeating error is logged once, while Status keeps showing it until a pass
            // succeeds.
            if (Error != ex.Message) Log.Error("Macro synchronization: " + ex);
            Error = ex.Message;
        }
    }

    /// <summary>
    /// Remaps the projected document and every native macro's id when the service reports new
    /// identities, running at most once per revision.
    /// </summary>
    private void AdoptIdentities()
    {
        int revision = service.IdentityRevision;
        if (revision == identityRevision)
            return;

        projected = service.ResolveIdentities(projected!);
        foreach (Macro macro in identities.Keys.ToArray())
            identities[macro] = service.ResolveId(identities[macro])!;
        identityRevision = revision;
    }

    /// <summary>
    /// Receives the first action of a macro about to run; null cancels the run, and a different
    /// object replaces the actions run.
    /// </summary>
    public MacroObject? Prepare(MacroObject? first)
    {
        if (first == null)
            return null;
        // While the service is not ready, no macro runs and the status is shown instead.
        if (!Ready)
        {
            ShowStatus(null);
            return null;
        }

        AdoptIdentities();
        // The macro is found by reference to its first action; one not tracked runs unchanged.
        Macro? macro = manager.GetAllMacros().FirstOrDefault(m => (object)m.Items == first);
        if (macro == null || !identities.TryGetValue(macro, out string? id))
            return first;

        SavedMacro? saved = service.Document!.macros.FirstOrDefault(m => m.id == id);
        if (saved == null || !Supported(saved))
        {
            ShowStatus(saved);
            return null;
        }

        // A repeat of 1 runs the native macro as is.
        if (saved.repeat == 1)
            return first;

        // A throwaway macro holds the actions repeated, e.g. two actions with repeat 3 become six.
        Macro execution = new(saved.name);
        execution.Load(Build(saved, service.Document, saved.repeat));
        return execution.Items as MacroObject;
    }

    /// <summary>
    /// True only for a tracked macro whose document entry exists and cannot run natively.
    /// </summary>
    public bool IsUnsupported(Macro macro)
    {
        AdoptIdentities();
        return identities.TryGetValue(macro, out string? id) && service.Document?.macros.FirstOrDefault(m => m.id == id) is { } saved && !Supported(saved);
    }

    /// <summary>
    /// Shows the preservation notice for an unsupported macro, otherwise the current status,
    /// localized.
    /// </summary>
    public void ShowStatus(SavedMacro? selected)
    {
        string text = selected != null && !Supported(selected)
            ? "This client cannot run all actions in this macro. The original is preserved."
            : Status;
        UIManager.Add(new MessageBoxGump(world, 350, 160, Text(text), null));
    }

    public void OpenSettings(Macro macro)
    {
        UIManager.Add(new CloudMacroGump(world, this, macro));
    }

    /// <summary>
    /// Cycles the repeat count through 1 to 10: 3 becomes 4 and 10 wraps to 1.
    /// </summary>
    public void ChangeRepeat(Macro macro)
    {
        AdoptIdentities();
        if (!Ready || !identities.TryGetValue(macro, out string? id))
            return;

        MacroDocument old = service.Document!;
        MacroDocument next = service.Copy(old);
        next.macros.First(m => m.id == id).repeat = next.macros.First(m => m.id == id).repeat % 10 + 1;
        service.Queue(old, next);
        // Updates the projection too, since Export takes the repeat count from it and would
        // otherwise carry the old value forward.
        SavedMacro? shown = projected!.macros.FirstOrDefault(m => m.id == id);
        if (shown != null)
            shown.repeat = next.macros.First(m => m.id == id).repeat;
    }

    /// <summary>
    /// Defaults to 1 for an untracked macro or when no document is loaded.
    /// </summary>
    public int Repeat(Macro macro)
    {
        AdoptIdentities();
        return identities.TryGetValue(macro, out string? id) ? service.Document?.macros.FirstOrDefault(m => m.id == id)?.repeat ?? 1 : 1;
    }

    public Task RetryAsync() => service.RetryAsync();

    /// <summary>
    /// Forces an immediate export pass in editor mode, so native edits are queued without
    /// projecting remote changes.
    /// </summary>
    public void Capture()
    {
        nextPoll = DateTime.MinValue;
        Poll(true);
    }

    public Task FlushAsync() => service.FlushAsync();

    public Task RefreshAsync() => service.RefreshAsync();

    /// <summary>
    /// After this, Poll still ticks the service but does no further export or projection.
    /// </summary>
    public void Dispose()
    {
        disposed = true;
        service.Dispose();
        if (ReferenceEquals(Current, this))
            Current = null;
    }
}
