// Stand-in for the Windows Filtering Platform (fwpuclnt.dll) under the kill switch. It keeps the
// named filters, each with its condition, in one state file in the system temp folder, so that
// every process of the service sees the same filters, as all would see the system's. It filters
// no packet.
using Stubs;

namespace Wfp
{
    public static class FilterEngine
    {
        private const string StateName = "wfp";
        private static readonly object gate = new();

        public static Dictionary<string, string> Filters() => StateFile.Read<Dictionary<string, string>>(StateName) ?? new();

        public static void AddFilter(string name, string condition) => Change(filters => filters[name] = condition);

        public static void DeleteFilter(string name) => Change(filters => filters.Remove(name));

        private static void Change(Action<Dictionary<string, string>> change)
        {
            lock (gate)
            {
                var filters = Filters();
                change(filters);
                StateFile.Write(StateName, filters);
            }
        }
    }
}
