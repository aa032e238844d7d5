using System;
using System.Collections.Generic;
using System.Globalization;
using System.Management;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace GridTycoonLegacy.Core {
    /// <summary>
    /// Collects the CPU, GPU and memory once per process in the background; every caller shares
    /// that one collection.
    /// </summary>
    public static class HardwareProfileCollector {
        private static readonly Lazy<Task<HardwareProfile>> Collection =
            new Lazy<Task<HardwareProfile>>(() => Task.Run(new Func<HardwareProfile>(Collect)));

        public static async Task<Dictionary<string, object>> GetPayloadAsync(string launcherVersion) {
            HardwarePayloadResult result = Result(await Collection.Value.ConfigureAwait(false), launcherVersion);
            if (!result.Collected) throw new InvalidOperationException("设备信息采集失败");
            return result.Payload;
        }

        public static async Task WaitForCollectionAsync(CancellationToken cancellationToken) {
            await Task.WhenAny(Collection.Value, Task.Delay(Timeout.Infinite, cancellationToken)).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
        }

        /// <summary>
        /// Starts the collection if needed and never waits for it: until it has finished, the
        /// result says not collected.
        /// </summary>
        internal static HardwarePayloadResult Current(string launcherVersion) {
            Task<HardwareProfile> collection = Collection.Value;
            return Result(collection.IsCompleted ? collection.Result : null, launcherVersion);
        }

        private static HardwarePayloadResult Result(HardwareProfile profile, string launcherVersion) {
            return new HardwarePayloadResult(profile == null ? null : profile.ToPayload(launcherVersion), profile != null);
        }

        /// <summary>
        /// A fact that cannot be read is left empty; only when none of the three can be read does
        /// the collection count as failed.
        /// </summary>
        private static HardwareProfile Collect() {
            int failures = 0;
            string cpu = Read(ref failures, () => Convert.ToString(Registry.GetValue(@"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString", null), CultureInfo.InvariantCulture));
            string gpu = Read(ref failures, () => Wmi("Win32_VideoController", "Name"));
            string memory = Read(ref failures, () => Wmi("Win32_ComputerSystem", "TotalPhysicalMemory"));
            if (failures == 3) return null;
            long memoryBytes;
            long.TryParse(memory, NumberStyles.None, CultureInfo.InvariantCulture, out memoryBytes);
            return new HardwareProfile(cpu, gpu, memoryBytes);
        }

        private static string Read(ref int failures, Func<string> reader) {
            try { return reader() ?? string.Empty; }
            catch { failures++; return string.Empty; }
        }

        private static string Wmi(string className, string property) {
            var values = new List<string>();
            using (var searcher = new ManagementObjectSearcher("SELECT " + property + " FROM " + className))
            using (ManagementObjectCollection items = searcher.Get())
                foreach (ManagementBaseObject item in items) values.Add(Convert.ToString(item[property], CultureInfo.InvariantCulture));
            return string.Join(" / ", values);
        }
    }
}
