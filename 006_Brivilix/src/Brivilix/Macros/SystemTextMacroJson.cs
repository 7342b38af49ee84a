/*
 * Implements IMacroJson with System.Text.Json, serializing by the value's runtime type through the
 * MacroJsonContext serializer context's Default instance.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Brivilix.Macros
{
    public sealed class SystemTextMacroJson : IMacroJson
    {
        public string Serialize(object value)
        {
            return JsonSerializer.Serialize(value, value.GetType(), MacroJsonContext.Default);
        }

        public T Deserialize<T>(string text)
        {
            return (T)JsonSerializer.Deserialize(text, typeof(T), MacroJsonContext.Default);
        }
    }
}
