// Stand-in for the maker's stock trigger definitions library: the Startup trigger type, its
// binder (the settings the product's editor writes) and its enum. Plain data, no logic.
using System.Collections.Generic;

namespace BelveNex.Triggers.Stock
{
    public class StartupTrigger { }
}

namespace BelveNex.Triggers.Stock.Binders
{
    public enum StartupTriggerType { Boot, Login, UserLogin }

    public class StartupBinder : TriggerBinder
    {
        public StartupTriggerType StartupType { get; set; }
        /// <summary>The users whose login fires a UserLogin trigger ("user" or "DOMAIN\user").</summary>
        public List<string> UserList { get; set; } = new List<string>();
    }
}
