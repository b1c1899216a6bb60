using System;
using System.IO;

namespace BelveNex.Triggers.Stock.Runtimew.Instances.SnmpTrap
{
    /// <summary>
    /// Loads MIB files so SNMP trap OIDs can be turned into labels and time ticks into readable
    /// durations.
    /// </summary>
    public class MibBrowser
    {
        public nsoftware.IPWorksSNMP.Mibbrowser _MibBrowser { get; set; } 
        public string Licence = "YOUR_IPWORKS_SNMP_RUNTIME_LICENSE";

        public MibBrowser()
        {
            _MibBrowser = new nsoftware.IPWorksSNMP.Mibbrowser();
            _MibBrowser.RuntimeLicense = Licence;
            string path = string.Empty;
            if(Environment.Is64BitOperatingSystem)
            {
                path = "C:\\Windows\\SysWOW64\\";
            }
            else
            {
                path = "C:\\Windows\\System32\\";
            }
            try
            {
                // A file that fails to load is skipped, so the later files still load.
                foreach (string file in Directory.GetFiles(path, "*.mib"))
                {
                    try
                    {
                        _MibBrowser.LoadMib(file);
                    }
                    catch
                    {

                    }
                }
            }
            catch
            {

            }
        }

        public string GetTimetickStringNotation(string timeTick)
        {
            string notation = string.Empty;
            // Throws if timeTick is not a whole number.
            long ticks = long.Parse(timeTick);

            // A time tick is a hundredth of a second, so 360000 ticks gives 3600000 ms, printed as
            // "1:0:0.000".
            TimeSpan spantime = TimeSpan.FromMilliseconds(10 * ticks);
            if (spantime.Days == 0)
            {
                notation = string.Format("{0}:{1}:{2}.{3:D3}", spantime.Hours, spantime.Minutes, spantime.Seconds,spantime.Milliseconds);
            } else
            {
                notation = string.Format("{0:N0} day(s), {1}:{2}:{3}.{4:D3}", spantime.Days, spantime.Hours, spantime.Minutes, spantime.Seconds, spantime.Milliseconds);
            }

            return notation;
        }

        public string GetOIDStringNotation(string oid)
        {
            string notation = string.Empty;
            string myOID = string.Empty;
            var oidSequence = oid.Split('.');
            // Each longer prefix that resolves replaces the label; a prefix that fails keeps the
            // last label and appends its own number.
            foreach (var oidIndex in oidSequence)
            {
                myOID = myOID  + oidIndex;
                try
                {
                    _MibBrowser.SelectNode(myOID);
                    notation = _MibBrowser.NodeFullLabel;

                }
                catch
                {
                    notation = string.Format("{0}.{1}", notation, oidIndex);
                }
                myOID = myOID + ".";
            }

            return notation;
        }
    }
}
