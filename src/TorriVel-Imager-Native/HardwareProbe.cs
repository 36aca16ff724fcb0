/*
 * Builds a DeviceProfile from registry firmware and CPU entries plus WMI video-controller data,
 * refusing anything but x64 first. A failed GPU query is logged and leaves empty or partial GPU
 * lists instead of aborting Read.
 */
using Microsoft.Win32;
using System;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using TorriVel.Imager.Core;
namespace TorriVel.Imager.Windows {
 internal static class HardwareProbe {
  [StructLayout(LayoutKind.Sequential)] private struct SystemInfo { public ushort Architecture,Reserved; public uint PageSize; public IntPtr MinimumAddress,MaximumAddress,ProcessorMask; public uint ProcessorCount,ProcessorType,AllocationGranularity; public ushort ProcessorLevel,ProcessorRevision; }
  [DllImport("kernel32.dll")] private static extern void GetNativeSystemInfo(out SystemInfo information);
  /// <summary>
  /// Architecture 9 is the AMD64 value. The native call reports the real OS even to a 32-bit
  /// process, so the Is64BitProcess check also rejects 32-bit builds on 64-bit Windows.
  /// </summary>
  public static void EnsureX64(){SystemInfo info;GetNativeSystemInfo(out info);if(info.Architecture!=9||!Environment.Is64BitProcess)throw new PlatformNotSupportedException("TorriVel Imager requires Windows x64.\nTorriVel Imager 仅支持 Windows x64。");}
  public static DeviceProfile Read(){EnsureX64();using(RegistryKey bios=Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS"))using(RegistryKey cpu=Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0")){var profile=new DeviceProfile{Manufacturer=Value(bios,"SystemManufacturer"),Model=Value(bios,"SystemProductName"),Board=Value(bios,"BaseBoardProduct"),Cpu=Value(cpu,"ProcessorNameString")};
   var ids=new System.Collections.Generic.List<string>();var names=new System.Collections.Generic.List<string>();
   // Each PNP ID becomes lowercase vendor:device, e.g. PCI\VEN_ABCD&DEV_1234&... gives abcd:1234.
   // Names that are empty or longer than 160 characters are dropped.
   try{using(var searcher=new ManagementObjectSearcher("root\\CIMV2","SELECT PNPDeviceID, Name FROM Win32_VideoController",new EnumerationOptions{Timeout=TimeSpan.FromSeconds(8),ReturnImmediately=false}))using(var devices=searcher.Get())foreach(ManagementObject device in devices)using(device){var text=Convert.ToString(device["PNPDeviceID"])??"";var match=Regex.Match(text,@"VEN_([0-9A-F]{4}).*DEV_([0-9A-F]{4})",RegexOptions.IgnoreCase);if(match.Success)ids.Add((match.Groups[1].Value+":"+match.Groups[2].Value).ToLowerInvariant());var name=(Convert.ToString(device["Name"])??"").Trim();if(name.Length>0&&name.Length<=160)names.Add(name);}
   }catch(Exception error){Diagnostics.Error("gpu-detection",error);}
   // Duplicates collapse and each list is capped at 64 entries.
   profile.GpuPciIds=ids.Distinct().Take(64).ToArray();profile.GpuNames=names.Distinct().Take(64).ToArray();return profile;}}
  /// <summary>
  /// A missing key or non-string value becomes empty; the result is trimmed and cut to 256
  /// characters.
  /// </summary>
  private static string Value(RegistryKey key,string name){string value=((key?.GetValue(name) as string)??"").Trim();return value.Length<=256?value:value.Substring(0,256);}
 }
}
