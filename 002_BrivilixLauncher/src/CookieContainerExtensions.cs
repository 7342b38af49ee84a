using System.Collections;
using System.Net;
using System.Reflection;

namespace Brivilix.Launcher;

/// <summary>
/// net48 has no CookieContainer.GetAllCookies: this reads the container's own domain table, so
/// every stored cookie is returned whatever its domain or path (the same objects, not copies).
/// </summary>
static class CookieContainerExtensions
{
    const BindingFlags Fields = BindingFlags.Instance | BindingFlags.NonPublic;

    internal static CookieCollection GetAllCookies(this CookieContainer container)
    {
        var all = new CookieCollection();
        var domains = (Hashtable)typeof(CookieContainer).GetField("m_domainTable", Fields)!.GetValue(container)!;
        lock (domains.SyncRoot)
        {
            foreach (var paths in domains.Values)
            {
                var list = (SortedList)paths.GetType().GetField("m_list", Fields)!.GetValue(paths)!;
                foreach (CookieCollection cookies in list.Values) all.Add(cookies);
            }
        }
        return all;
    }
}
