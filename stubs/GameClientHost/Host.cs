// Stand-in for the game client that hosts 006_Brivilix (it is not the game client and renders
// nothing): the host types that the Brivilix client files call, written from those calls, with
// only the members they use and plain working behaviour.
using System.Globalization;
using System.Xml;
using ClassicUO.Game.Managers;
using ClassicUO.Game.UI.Controls;
using ClassicUO.Game.UI.Gumps;

namespace ClassicUO
{
    internal static class Client
    {
        public static GameWindowHost Game { get; } = new();
    }

    internal sealed class GameWindowHost
    {
        public bool IsActive { get; set; } = true;
        public GameWindowHost Window => this;
        /// <summary>
        /// In this stub, Window returns the same object and its bounds are always 800 by 600 at the
        /// origin. In the client, Window is the real game window, and its bounds follow that
        /// window's actual size.
        /// </summary>
        public System.Drawing.Rectangle ClientBounds { get; set; } = new(0, 0, 800, 600);
    }
}

namespace ClassicUO.Game
{
    internal sealed class World
    {
        public MacroManager Macros { get; } = new();
        public PlayerMobile Player { get; set; } = new();
    }

    internal sealed class PlayerMobile
    {
        public uint Serial { get; set; }
    }
}

namespace ClassicUO.Game.Data { }

namespace ClassicUO.Game.Managers
{
    internal enum MacroType
    {
        None, Say, Emote, Whisper, Yell, Walk, WarPeace, Paste, Open, Close, Minimize, Maximize, OpenDoor, UseSkill,
        LastSkill, CastSpell, LastSpell, LastObject, Bow, Salute, QuitGame, AllNames, LastTarget, TargetSelf,
        ArmDisarm, WaitForTarget, TargetNext, AttackLast, Delay, CircleTrans, CloseGump, AlwaysRun, SaveDesktop,
        KillGumpOpen, PrimaryAbility, SecondaryAbility, EquipLastWeapon, SetUpdateRange, ModifyUpdateRange,
        IncreaseUpdateRange, DecreaseUpdateRange, MaxUpdateRange, MinUpdateRange, DefaultUpdateRange,
        UpdateRangeInfo, EnableRangeColor, DisableRangeColor, ToggleRangeColor, InvokeVirtue, SelectNext,
        SelectPrevious, SelectNearest, AttackSelectedTarget, UseSelectedTarget, CurrentTarget, TargetSystemOnOff,
        ToggleBuffIconGump, BandageSelf, BandageTarget, ToggleGargoyleFly, Zoom, ToggleChatVisibility, INVALID,
        Aura, AuraOnOff, Grab, SetGrabBag, NamesOnOff, UseObject, UsePotion, CloseAllHealthBars, CloseInactiveHealthBars,
        CloseCorpses, ToggleDrawRoofs, ToggleTreeStumps, ToggleVegetation, ToggleCaveTiles, LookAtMouse
    }

    internal enum MacroSubType
    {
        MSC_NONE = 0, NW, N, NE, E, SE, S, SW, W, Configuration, Paperdoll, Status, Journal, Skills, MageSpellbook,
        Chat, Backpack, Overview, WorldMap, Mail, PartyManifest, PartyChat, NecroSpellbook, PaladinSpellbook,
        CombatBook, BushidoSpellbook, NinjitsuSpellbook, Guild, SpellWeavingSpellbook, QuestLog, MysticismSpellbook,
        RacialAbilitiesBook, BardSpellbook, UltimaStore, LegacyQuestLog, Anatomy, AnimalLore, Clumsy, CreateFood,
        Feeblemind, Heal, MagicArrow, NightSight, ReactiveArmor, Weaken, Agility, Cunning, Cure, Harm, MagicTrap,
        MagicUntrap, Protection, Strength, Bless, Fireball, MagicLock, Poison, Telekinesis, Teleport, Unlock,
        WallOfStone, CleanceByFire, ArcaneEmpowermen, Hour, Minute
    }

    /// <summary>One native action; the actions of a macro form a linked list.</summary>
    internal class MacroObject
    {
        public MacroObject(MacroType code, MacroSubType sub) { Code = code; SubCode = sub; }
        public MacroType Code { get; }
        public MacroSubType SubCode { get; set; }
        public int SubMenuType => Code is MacroType.Walk or MacroType.Open or MacroType.Close or MacroType.UseSkill or MacroType.CastSpell ? 1 : 0;
        public MacroObject? Next { get; set; }
        public virtual bool HasString() => false;
    }

    internal sealed class MacroObjectString : MacroObject
    {
        public MacroObjectString(MacroType code, MacroSubType sub, string text = "") : base(code, sub) { Text = text; }
        public string Text { get; set; }
        public override bool HasString() => true;
    }

    internal sealed class Macro
    {
        public Macro(string name) { Name = name; }
        public string Name { get; private set; }
        public object? Items { get; private set; }
        public int Key, MouseButton;
        public bool Alt, Ctrl, Shift, WheelScroll, WheelUp;

        public static MacroObject Create(MacroType code) => code is MacroType.Say or MacroType.Emote or MacroType.Whisper or MacroType.Yell or MacroType.Delay or MacroType.SetUpdateRange or MacroType.ModifyUpdateRange
            ? new MacroObjectString(code, MacroSubType.MSC_NONE)
            : new MacroObject(code, MacroSubType.MSC_NONE);

        /// <summary>count sub-options of the type, starting at offset in MacroSubType.</summary>
        public static void GetBoundByCode(MacroType code, ref int count, ref int offset)
        {
            (offset, count) = code switch
            {
                MacroType.Walk => ((int)MacroSubType.NW, 8),
                MacroType.Open or MacroType.Close or MacroType.Minimize or MacroType.Maximize => ((int)MacroSubType.Configuration, MacroSubType.LegacyQuestLog - MacroSubType.Configuration + 1),
                MacroType.UseSkill => ((int)MacroSubType.Anatomy, 2),
                MacroType.CastSpell => ((int)MacroSubType.Clumsy, MacroSubType.ArcaneEmpowermen - MacroSubType.Clumsy + 1),
                _ => (0, 0),
            };
        }

        public void Save(XmlTextWriter writer)
        {
            writer.WriteStartElement("macro");
            writer.WriteAttributeString("name", Name);
            writer.WriteAttributeString("key", Key.ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("alt", Alt.ToString());
            writer.WriteAttributeString("ctrl", Ctrl.ToString());
            writer.WriteAttributeString("shift", Shift.ToString());
            writer.WriteAttributeString("mousebutton", MouseButton.ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("wheelscroll", WheelScroll.ToString());
            writer.WriteAttributeString("wheelup", WheelUp.ToString());
            writer.WriteStartElement("actions");
            for (var action = Items as MacroObject; action != null; action = action.Next)
            {
                writer.WriteStartElement("action");
                writer.WriteAttributeString("code", ((int)action.Code).ToString(CultureInfo.InvariantCulture));
                writer.WriteAttributeString("subcode", ((int)action.SubCode).ToString(CultureInfo.InvariantCulture));
                writer.WriteAttributeString("submenutype", action.SubMenuType.ToString(CultureInfo.InvariantCulture));
                if (action is MacroObjectString text) writer.WriteAttributeString("text", text.Text);
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
            writer.WriteEndElement();
        }

        public void Load(XmlElement element)
        {
            Name = element.GetAttribute("name");
            Key = int.Parse(element.GetAttribute("key"), CultureInfo.InvariantCulture);
            Alt = element.GetAttribute("alt") == "True";
            Ctrl = element.GetAttribute("ctrl") == "True";
            Shift = element.GetAttribute("shift") == "True";
            MouseButton = int.Parse(element.GetAttribute("mousebutton"), CultureInfo.InvariantCulture);
            WheelScroll = element.GetAttribute("wheelscroll") == "True";
            WheelUp = element.GetAttribute("wheelup") == "True";
            MacroObject? last = null;
            Items = null;
            foreach (XmlElement action in element.SelectNodes("actions/action")!)
            {
                MacroObject item = Create((MacroType)int.Parse(action.GetAttribute("code"), CultureInfo.InvariantCulture));
                item.SubCode = (MacroSubType)int.Parse(action.GetAttribute("subcode"), CultureInfo.InvariantCulture);
                if (item is MacroObjectString text) text.Text = action.GetAttribute("text");
                if (last == null) Items = item; else last.Next = item;
                last = item;
            }
        }
    }

    internal sealed class MacroManager
    {
        private readonly List<Macro> macros = new();
        public bool PlatformMacroRunning { get; private set; }
        public List<string> Executed { get; } = new();

        public IEnumerable<Macro> GetAllMacros() => macros.ToArray();
        public void Clear() => macros.Clear();
        public void PushToBack(Macro macro) => macros.Add(macro);

        /// <summary>
        /// Runs a macro as the client does: the platform adapter prepares it first, and may refuse
        /// it or hand back the actions repeated.
        /// </summary>
        public bool Run(Macro macro)
        {
            var first = Brivilix.Macros.NativeMacroAdapter.Current is { } adapter ? adapter.Prepare(macro.Items as MacroObject) : macro.Items as MacroObject;
            if (first == null) return false;
            PlatformMacroRunning = Brivilix.Macros.NativeMacroAdapter.Current != null;
            try
            {
                // This stub only records each action as text in Executed. The client performs the
                // actions in the game instead.
                for (var action = first; action != null; action = action.Next)
                    Executed.Add(action.Code + (action is MacroObjectString text && text.Text.Length > 0 ? " " + text.Text : ""));
            }
            finally { PlatformMacroRunning = false; }
            return true;
        }
    }

    internal static class UIManager
    {
        private static readonly List<Gump> gumps = new();
        public static IEnumerable<Gump> Gumps => gumps.Where(g => !g.IsDisposed).ToArray();
        public static void Add(Gump gump) => gumps.Add(gump);
    }
}

namespace ClassicUO.Game.UI.Controls
{
    internal class Control
    {
        public int X, Y;
        public List<Control> Children { get; } = new();
        public event EventHandler<ClassicUO.Input.MouseEventArgs>? MouseUp;
        public void Add(Control child) => Children.Add(child);
        public void Click(ClassicUO.Input.MouseButtonType button = ClassicUO.Input.MouseButtonType.Left) => MouseUp?.Invoke(this, new ClassicUO.Input.MouseEventArgs(X, Y, button));
    }

    internal sealed class Label : Control
    {
        public Label(string text) { Text = text; }
        public string Text { get; set; }
    }

    internal sealed class NiceButton : Control
    {
        public NiceButton(int x, int y, string text) { X = x; Y = y; TextLabel = new Label(text); Add(TextLabel); }
        public Label TextLabel { get; }
    }
}

namespace ClassicUO.Game.UI.Gumps
{
    internal enum MessageButtonType { OK }

    internal class Gump : Control
    {
        public Gump(World world) { World = world; }
        public World World { get; }
        public bool IsDisposed { get; private set; }
        public virtual void Update() { }
        public virtual void Dispose() => IsDisposed = true;
    }

    internal sealed class MacroButtonGump : Gump
    {
        public Macro? _macro;
        public MacroButtonGump(World world, Macro macro, int x, int y) : base(world) { _macro = macro; X = x; Y = y; }
    }

    internal sealed class MessageBoxGump : Gump
    {
        /// <summary>
        /// This stub ignores width, height, hasBackground and buttons, never calls action, and only
        /// prints the text. The client draws a dialog and calls action when its button is pressed.
        /// </summary>
        public MessageBoxGump(World world, int width, int height, string text, Action<bool>? action, bool hasBackground = false, MessageButtonType buttons = MessageButtonType.OK) : base(world)
        {
            Text = text;
            Console.WriteLine("[message] " + text);
        }
        public string Text { get; }
    }

    internal sealed class OptionsGump : Gump
    {
        public OptionsGump(World world) : base(world) { }
    }
}

namespace ClassicUO.Input
{
    internal enum MouseButtonType { None, Left, Middle, Right, XButton1, XButton2 }

    internal sealed class MouseEventArgs : EventArgs
    {
        public MouseEventArgs(int x, int y, MouseButtonType button) { X = x; Y = y; Button = button; }
        public int X { get; }
        public int Y { get; }
        public MouseButtonType Button { get; }
    }
}

namespace ClassicUO.Configuration
{
    internal sealed class Settings
    {
        public string Username = "", Password = "", IP = "", UltimaOnlineDirectory = "", ClientVersion = "", DisplayLanguage = "en";
        public ushort Port;
        public bool IgnoreRelayIp, AutoLogin, Reconnect, SaveAccount;
        public byte Encryption;
        public string[] Plugins = [];
    }

    internal static class ProfileManager
    {
        public static string ProfilePath { get; set; } = "";
    }
}

namespace ClassicUO.Utility.Logging
{
    internal static class Log
    {
        public static void Error(string text) => Console.Error.WriteLine("[error] " + text);
        public static void Warn(string text) => Console.Error.WriteLine("[warn] " + text);
    }
}

namespace ClassicUO.Network.Socket
{
    /// <summary>The client's socket interface; the network layer reads and writes through it.</summary>
    internal abstract class SocketWrapper : IDisposable
    {
        public event EventHandler? OnConnected, OnDisconnected;
        public event EventHandler<System.Net.Sockets.SocketError>? OnError;
        public abstract bool IsConnected { get; }
        public abstract System.Net.EndPoint? LocalEndPoint { get; }
        public abstract void Connect(Uri uri);
        public abstract void Send(byte[] buffer, int offset, int count);
        public abstract int Read(byte[] buffer);
        public abstract void Disconnect();
        public abstract void Dispose();
        protected void InvokeOnConnected() => OnConnected?.Invoke(this, EventArgs.Empty);
        protected void InvokeOnDisconnected() => OnDisconnected?.Invoke(this, EventArgs.Empty);
        protected void InvokeOnError(System.Net.Sockets.SocketError error) => OnError?.Invoke(this, error);
    }

    /// <summary>A growing first-in first-out byte queue.</summary>
    internal sealed class CircularBuffer
    {
        private byte[] buffer;
        private int head, size;
        public CircularBuffer(int capacity) { buffer = new byte[capacity]; }
        public int Length => size;

        public void Enqueue(byte[] data)
        {
            if (size + data.Length > buffer.Length)
            {
                var grown = new byte[Math.Max(buffer.Length * 2, size + data.Length)];
                var kept = Dequeue(grown, 0, size);
                (buffer, head, size) = (grown, 0, kept);
            }
            foreach (var b in data) buffer[(head + size++) % buffer.Length] = b;
        }

        public int Dequeue(byte[] target, int offset, int count)
        {
            count = Math.Min(count, size);
            for (var i = 0; i < count; i++) target[offset + i] = buffer[(head + i) % buffer.Length];
            head = (head + count) % buffer.Length;
            size -= count;
            return count;
        }
    }
}
