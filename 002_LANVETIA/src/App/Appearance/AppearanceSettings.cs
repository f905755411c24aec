/*
 * Keeps the theme, cache folder, output format, language and GPU mode in a five-line text file
 * under the local application data folder, one value per line in that order. Load fills fields
 * from the lines that exist and keeps defaults for the rest, while Save rewrites all five lines.
 * The Apply methods copy the cache folder and GPU mode into process environment variables. The
 * static helpers check that a cache folder is writable and report its free space in GiB, dividing
 * bytes by 1024³.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
namespace App.Appearance
{
internal sealed class AppearanceSettings {
public bool IsLightTheme,GpuFriendly;public string CacheDirectory="",
OutputFormat="png",Language="zh";internal static string
FilePath{get{return Path.Combine(Environment.GetFolderPath(
Environment.SpecialFolder.LocalApplicationData),"JallaRex Stacker Free",
"appearance-cache.txt");}}public string EffectiveCacheDirectory{get{
if(!string.IsNullOrWhiteSpace(CacheDirectory))return CacheDirectory;return
Path.GetTempPath();}}
public static AppearanceSettings LoadDefault(){return Load(FilePath);}
internal static AppearanceSettings Load(string path){AppearanceSettings
settings=new AppearanceSettings();try{string[] lines=File.ReadAllLines(path);
settings.IsLightTheme=lines.Length>0&&lines[0]=="light";
if(lines.Length>1)settings.CacheDirectory=lines[1];if(lines.Length>2)settings.
OutputFormat=Cli.ResultFiles.NormalizeFormat(lines[2]);if(lines.Length>3)settings.Language=
lines[3].Trim()=="en"?"en":"zh";if(lines.Length>4)settings.GpuFriendly=
lines[4].Trim()=="friendly";}catch(
IOException){}catch(UnauthorizedAccessException){}return settings;}public
void SaveDefault(){this.Save(FilePath);}internal void Save(string path){
Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
File.WriteAllLines(path,new string[]{IsLightTheme?"light":"dark",
CacheDirectory,Cli.ResultFiles.NormalizeFormat(OutputFormat),Language=="en"?"en":"zh",
GpuFriendly?"friendly":"full-speed"});}
public void ApplyCacheDirectory(){Environment.SetEnvironmentVariable(
"LANVETIA_CACHE_DIR",CacheDirectory);}
public void ApplyGpuEnvironment(){Environment.SetEnvironmentVariable(
"LANVETIA_GPU_FRIENDLY",GpuFriendly?"1":"0");}public static string
ValidateCacheDirectory(string path){string fullPath=Path.GetFullPath(path);if(
fullPath.Length>=246)throw new IOException(LANVETIA.App.Locales.Translate(
"cache_path_long"));if(!Directory.Exists(fullPath))throw new
DirectoryNotFoundException(LANVETIA.App.Locales.Translate("cache_unavailable"));
// Writability is proven by creating a new, randomly named one-byte file that is deleted on close.
// Paths of 246 or more characters are rejected before this step.
string prefix=".lanvetia-write-test-";System.Guid id=
System.Guid.NewGuid();using(FileStream probe=new FileStream(Path.Combine(
fullPath,prefix+id.ToString("N")),FileMode.CreateNew,FileAccess.Write,
FileShare.None,1,FileOptions.DeleteOnClose)){probe.WriteByte(0);}return
fullPath;}[DllImport("kernel32.dll",
SetLastError=true,CharSet=CharSet.Unicode)]private static extern bool
GetDiskFreeSpaceEx(string directory,out ulong available,out ulong total,out
ulong free);public static string GetFreeSpaceText(string path){string root=
path.TrimEnd(Path.DirectorySeparatorChar);ulong available,total,free;char
separator=Path.DirectorySeparatorChar;if(!GetDiskFreeSpaceEx(root+separator,
out available,out total,out free))return LANVETIA.App.Locales.Translate(
"cache_unavailable");return LANVETIA.App.Locales.FormatTranslated("cache_free",new
object[]{available/1073741824d});}
}
}
