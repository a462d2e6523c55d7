/*
 * Queries WMI for the machine's total physical memory and returns it in whole mebibytes, or 8000
 * if the query fails in any way.
 */
using System;

namespace Obsidian
{
    public static class SystemRAM
    {
        public static int GetTotalRamMB()
        {
            try
            {
                long totalMemory = 0;
                using (System.Management.ManagementObjectSearcher searcher = new System.Management.ManagementObjectSearcher("SELECT TotalPhysicalMemory FROM Win32_ComputerSystem"))
                using (System.Management.ManagementObjectCollection computerSystems = searcher.Get())
                {
                    foreach (System.Management.ManagementObject computerSystem in computerSystems)
                    {
                        using (computerSystem) totalMemory = Convert.ToInt64(computerSystem["TotalPhysicalMemory"]);
                    }
                }
                // Integer division by 1048576 (1024 × 1024) truncates, so 17179869184 bytes
                // becomes 16384.
                return (int)(totalMemory / 1048576);
            }
            catch
            {
                return 8000; 
            }
        }
    }
}
