/*
 * Resource lookup that tries the client's own translation table for this group first, and uses the
 * embedded resources only when that lookup returns null.
 */
using System.Globalization;
using System.Reflection;
using ClassicUO.Utility.Localization;

// Lets legacy ResourceManager-based UI resolve the client language before English defaults.
namespace ClassicUO.Resources;

internal sealed class LocalizedResourceManager : System.Resources.ResourceManager
{
    private readonly string _group;

    internal LocalizedResourceManager(string name, Assembly assembly, string group) : base(name, assembly)
    {
        _group = group;
    }

    public override string GetString(string name, CultureInfo culture)
    {
        return ClientLocale.Native(_group, name) ?? base.GetString(name, culture);
    }
}
