// Stand-in for the maker's utility library BelveNex.Utilities (its v11 product information), with
// the members that the runtime calls. Where the product keeps the task service's configuration
// file is a host setting here.
using System;
using System.IO;

namespace BelveNex.Utilities.v11
{
    public static class InfoManager
    {
        /// <summary>The task service's configuration file (the example host's --taskservice-config).</summary>
        public static string TaskServiceConfigFile { get; set; } =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BelveNex", "TaskService", "TaskServicePreferences.xml");

        /// <summary>The product is the BPA edition.</summary>
        public static bool IsBPA { get; set; }

        public static string GetTaskServiceConfigFilePathAndName() => TaskServiceConfigFile;
    }
}
