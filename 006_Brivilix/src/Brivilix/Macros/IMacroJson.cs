/*
 * Turns objects into text and text back into caller-chosen types.
 */
namespace Brivilix.Macros;

/// <summary>JSON serializer abstraction.</summary>
public interface IMacroJson
{
    string Serialize(object value);
    /// <summary>
    /// The caller picks the result type.
    /// </summary>
    T    Deserialize<T>(string text);
}
