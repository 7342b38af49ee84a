using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using ClassicUO.Game.Data;
using ClassicUO.Game.Managers;
using ClassicUO.Game.UI.Gumps;
using Scripting;

namespace Brivilix.Macros
{
    public sealed class ObjectReference
    {
        public long serial;
        public long graphic;
        public long hue;
    }

    // Single macro action.
    public sealed class MacroAction
    {
        public string type;
        public string option;
        public string text;
        /// <summary>
        /// The @ prefix only escapes the C# keyword, so the member's name, and its JSON property,
        /// is "object".
        /// </summary>
        public ObjectReference @object;
        // Catch-all for verb-specific extras.
        public Dictionary<string, object> raw = new(StringComparer.OrdinalIgnoreCase);
    }

    public sealed class SavedMacro
    {
        public string id;
        public string name;
        public int repeat;
        public List<MacroAction> actions = new();
    }

    public sealed class MacroBindings
    {
        /// <summary>
        /// Binding names match regardless of case, and touch below follows the same rule.
        /// </summary>
        public Dictionary<string, string> keyboard = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> touch = new(StringComparer.OrdinalIgnoreCase);
    }

    public sealed class MacroDocument
    {
        /// <summary>
        /// Starts at 2, and JSON without this property keeps 2 because deserialization only
        /// overwrites members that are present.
        /// </summary>
        public int version = 2;
        public List<SavedMacro> macros = new();
        public MacroBindings bindings = new();
    }

    public sealed class MacroMutation
    {
        public int version = 2;
        public string mutationId = "";
        public bool import;
        public List<SavedMacro> upserts = new();
        public List<string> deletes = new();
        public MacroBindings bindings = new();
    }

    public sealed class MacroQueueState
    {
        public MacroDocument baseline = new();
        public long revision;
        public bool initialized;
        public bool imported;
        public List<MacroMutation> pending = new();
        /// <summary>
        /// This has no initializer, so it stays null until a batch is assigned and may be written
        /// as null.
        /// </summary>
        public MacroMutation inflight;
    }

    public sealed class MacroResponse
    {
        public string shardId;
        public long revision;
        public bool initialized;
        public MacroDocument document = new();
        public string acknowledgedMutationId;
        /// <summary>
        /// Unlike the binding maps, this map compares keys with the default case-sensitive
        /// comparer.
        /// </summary>
        public Dictionary<string, string> idMappings = new();
    }

    [JsonSourceGenerationOptions(IncludeFields = true)]
    [JsonSerializable(typeof(MacroAction))]
    [JsonSerializable(typeof(List<SavedMacro>))]
    [JsonSerializable(typeof(MacroBindings))]
    [JsonSerializable(typeof(SavedMacro))]
    [JsonSerializable(typeof(MacroDocument))]
    [JsonSerializable(typeof(MacroMutation))]
    [JsonSerializable(typeof(MacroResponse))]
    [JsonSerializable(typeof(MacroQueueState))]
    [JsonSerializable(typeof(JsonElement))]
    internal partial class MacroJsonContext : JsonSerializerContext
    {
    }
}
