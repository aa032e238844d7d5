/*
 * Holds whitespace-normalized CPU and GPU names and a non-negative memory size, and turns them
 * into a payload dictionary that also carries a launcher name and a trimmed launcher version. A
 * companion result type pairs such a payload with a flag telling whether collection succeeded.
 */
using System;
using System.Collections.Generic;

namespace GridTycoonLegacy.Core
{
 public sealed class HardwareProfile
 {
  public string Cpu { get; private set; }
  public string Gpu { get; private set; }
  public long MemoryBytes { get; private set; }
  public HardwareProfile(string cpu, string gpu, long memoryBytes)
  {
   Cpu = Normalize(cpu);
   Gpu = Normalize(gpu);
   // A negative memory size is clamped to 0.
   MemoryBytes = Math.Max(0L, memoryBytes);
  }
  public Dictionary<string,object> ToPayload(string launcherVersion)
  {
   return new Dictionary<string,object>{
    {"cpu",Cpu},{"gpu",Gpu},{"memory_bytes",MemoryBytes},
    {"launcher_name","IxmeRen Legacy"},{"launcher_version",(launcherVersion??string.Empty).Trim()}
   };
  }
  static string Normalize(string value)
  {
   // Collapses runs of spaces, tabs and line breaks into single spaces, so " Core\t  i7\n" becomes
   // "Core i7". A null value becomes an empty string.
   return string.Join(" ",(value??string.Empty).Split(new[]{' ','\t','\r','\n'},StringSplitOptions.RemoveEmptyEntries)).Trim();
  }
 }
 /// <summary>Distinguishes “collection failed” from “collected empty facts”.</summary>
 public sealed class HardwarePayloadResult
 {
  public Dictionary<string,object> Payload { get; private set; }
  public bool Collected { get; private set; }
  public HardwarePayloadResult(Dictionary<string,object> payload,bool collected)
  {
   // A null payload becomes an empty dictionary, so Payload is never null and only Collected marks
   // a failure.
   Payload=payload??new Dictionary<string,object>();
   Collected=collected;
  }
 }
}
