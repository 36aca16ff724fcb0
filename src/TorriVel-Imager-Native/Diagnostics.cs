/*
 * Keeps a JSON-lines error log under the local application data folder and opens it in Explorer.
 * Error appends one record per failure under a shared lock; Open makes sure the file exists before
 * selecting it.
 */
using System;
using System.Diagnostics;
using System.IO;
namespace TorriVel.Imager.Windows {
 /// <summary>
 /// Once the log passes 1 MiB it is moved to a .previous file, replacing any earlier one, before
 /// the new record is appended. Any exception while logging is swallowed, so Error never throws
 /// into callers.
 /// </summary>
 internal static class Diagnostics { public static readonly string DataDirectory=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"TorriVel Imager"); public static string LogPath=>Path.Combine(DataDirectory,"logs","imager.log"); static readonly object Gate=new object(); public static void Error(string stage,Exception error){try{lock(Gate){Directory.CreateDirectory(Path.GetDirectoryName(LogPath));if(File.Exists(LogPath)&&new FileInfo(LogPath).Length>1048576){string archive=LogPath+".previous";if(File.Exists(archive))File.Delete(archive);File.Move(LogPath,archive);}File.AppendAllText(LogPath,Newtonsoft.Json.JsonConvert.SerializeObject(new{time=DateTimeOffset.UtcNow,version="0.8.1",stage,type=error.GetType().Name,message=error.Message,hresult=error.HResult})+Environment.NewLine);}}catch{}}
  /// <summary>
  /// A header is written only when the file is missing, so Explorer has a file to select.
  /// </summary>
  public static void Open(){Directory.CreateDirectory(Path.GetDirectoryName(LogPath));if(!File.Exists(LogPath))File.WriteAllText(LogPath,"TorriVel Imager 0.8.1\r\n");Process.Start(new ProcessStartInfo("explorer.exe","/select,"+HelperClient.Quote(LogPath)){UseShellExecute=true});}}
}
