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

namespace Brivilix.Macros
{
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
