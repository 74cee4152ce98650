// Stand-in for Jotunn.Configs (modding library): the config manager's per-setting display tags.
using System;
using BepInEx.Configuration;

namespace Jotunn.Configs
{
    /// Put into a ConfigDescription's tags; the plugin finds this type by name and sets its members.
    public sealed class ConfigurationManagerAttributes
    {
        public bool? IsAdminOnly;
        public bool? Browsable;
        public int? Order;
        public Action<ConfigEntryBase> CustomDrawer;
    }
}
