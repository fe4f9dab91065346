using System.Management;

namespace Pribedex.Core
{
    /// <summary>
    /// Facts about the computer.
    /// </summary>
    public static class MachineInfo
    {
        /// <summary>
        /// Whether this computer is a virtual machine, from the maker and model that Windows reports.
        /// </summary>
        public static bool IsVirtualMachine()
        {
            using (var searcher = new ManagementObjectSearcher("SELECT Manufacturer, Model FROM Win32_ComputerSystem"))
            {
                foreach (var item in searcher.Get())
                {
                    var text = (item["Manufacturer"] + " " + item["Model"]).ToLowerInvariant();
                    if (text.Contains("virtual") || text.Contains("vmware") || text.Contains("qemu") || text.Contains("xen"))
                    {
                        return true;
                    }
                }
            }

            return false;
        }
    }
}
