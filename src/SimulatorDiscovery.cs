/*
 * Locates the single MSFS 2024 install folder, either within caller-given roots or across fixed
 * drives, the Steam registry entries and Xbox game folders. Candidate folders gather in one set;
 * Steam library files parsed by a small VDF reader add folders confirmed by the app manifest. Each
 * candidate is then kept only if it holds FlightSimulator2024.exe and passes a Steam, Xbox-config
 * or explicit-root check, and the search succeeds only when exactly one remains.
 */
using System; using System.Collections.Generic; using System.IO; using System.Linq; using System.Text.RegularExpressions; using System.Xml; using Microsoft.Win32;
static class SimulatorDiscovery {
 /// <summary>
 /// Files over 2 MiB are rejected; tokens are quoted strings with backslash escapes, braces, line
 /// comments, or any other non-whitespace run.
 /// </summary>
 static Dictionary<string,object> Vdf(string path){ if(new FileInfo(path).Length>2097152)throw new InvalidDataException("Steam metadata too large."); var t=Regex.Matches(File.ReadAllText(path),"\"(?:\\\\.|[^\"\\\\])*\"|[{}]|//[^\\r\\n]*|[^\\s]+"); int i=0; return Object(t,ref i,0,false); }
 /// <summary>
 /// Reads quoted key/value pairs until a closing brace, recursing on "{" up to depth 12. A stray
 /// top-level "}" or a nested object without one throws, as do unquoted tokens through Unquote and
 /// duplicate keys through Dictionary.Add. Example: "a" { "b" "c" } yields a → {b → c}, with keys
 /// matched case-insensitively.
 /// </summary>
 static Dictionary<string,object> Object(MatchCollection t,ref int i,int depth,bool nested){ if(depth>12)throw new InvalidDataException("Steam metadata too deep."); var o=new Dictionary<string,object>(StringComparer.OrdinalIgnoreCase); while(i<t.Count){ var k=t[i++].Value; if(k.StartsWith("//")) continue; if(k=="}"){ if(!nested)throw new InvalidDataException(); return o; } k=Unquote(k); while(i<t.Count && t[i].Value.StartsWith("//")) i++; if(i>=t.Count)throw new InvalidDataException(); var v=t[i++].Value; o.Add(k,v=="{"?(object)Object(t,ref i,depth+1,true):Unquote(v)); } if(nested)throw new InvalidDataException(); return o; }
 static string Unquote(string s){ if(s.Length<2||s[0]!='"'||s[s.Length-1]!='"')throw new InvalidDataException(); return s.Substring(1,s.Length-2).Replace("\\\\","\\").Replace("\\\"","\""); }
 /// <summary>
 /// Returns true on the first Identity element whose Name is "Microsoft.Limitless"; DTDs are
 /// prohibited and input is capped at 1,048,576 characters.
 /// </summary>
 static bool Xbox(string path){ using(var r=XmlReader.Create(Path.Combine(path,"MicrosoftGame.Config"),new XmlReaderSettings{DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null,MaxCharactersInDocument=1048576})) while(r.Read()) if(r.NodeType==XmlNodeType.Element && r.Name=="Identity" && r.GetAttribute("Name")=="Microsoft.Limitless") return true; return false; }
 internal static string Find(string[] roots){
  // Given roots restrict the search to those roots and skip the registry, Program Files and
  // .GamingRoot lookups; otherwise every ready fixed drive is scanned.
  bool given=roots!=null&&roots.Length>0; if(!given)roots=DriveInfo.GetDrives().Where(d=>d.IsReady&&d.DriveType==DriveType.Fixed).Select(d=>d.RootDirectory.FullName).ToArray();
  // c holds candidate game folders, libs holds Steam roots seeded with the search roots, and steam
  // holds folders confirmed by a Steam app manifest.
  var c=new HashSet<string>(StringComparer.OrdinalIgnoreCase); var libs=new HashSet<string>(roots,StringComparer.OrdinalIgnoreCase); var steam=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
  // A missing XboxGames folder raises an IOException subclass and is skipped.
  foreach(var r in roots){ c.Add(r); c.Add(Path.Combine(r,"Content")); try{foreach(var d in Directory.GetDirectories(Path.Combine(r,"XboxGames"))) c.Add(Path.Combine(d,"Content"));}catch(IOException){}catch(UnauthorizedAccessException){}}
  if(!given) foreach(var hive in new[]{RegistryHive.CurrentUser,RegistryHive.LocalMachine}) foreach(var view in new[]{RegistryView.Registry32,RegistryView.Registry64}) try{using(var b=RegistryKey.OpenBaseKey(hive,view))using(var k=b.OpenSubKey(@"Software\Valve\Steam")) if(k!=null)foreach(var n in new[]{"SteamPath","InstallPath"}){ var v=k.GetValue(n) as string; if(!string.IsNullOrWhiteSpace(v))libs.Add(v);}}catch(System.Security.SecurityException){}
  if(!given)libs.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),"Steam"));
  // The marker must be under 4096 bytes with two fixed header values, followed by a UTF-16
  // relative path; the resolved folder must start with the drive root.
  if(!given)foreach(var r in roots)try{var marker=Path.Combine(r,".GamingRoot"); if(new FileInfo(marker).Length>=4096)continue; var b=File.ReadAllBytes(marker); if(b.Length>8&&b.Length<4096&&BitConverter.ToUInt32(b,0)==0x58424752u&&BitConverter.ToUInt32(b,4)==1){ var d=System.Text.Encoding.Unicode.GetString(b,8,b.Length-8).TrimEnd('\0'); var g=Path.GetFullPath(Path.Combine(r,d)); if(g.StartsWith(r,StringComparison.OrdinalIgnoreCase))foreach(var x in Directory.GetDirectories(g))c.Add(Path.Combine(x,"Content")); }}catch(IOException){}catch(UnauthorizedAccessException){}catch(ArgumentException){}
  // A separate set is filled because adding to libs while enumerating it would throw.
  var libraries=new HashSet<string>(libs,StringComparer.OrdinalIgnoreCase);
  // Numeric keys under libraryfolders map either to a path string or to an object with a "path"
  // entry; only rooted paths are kept, and only the listed exception types are swallowed.
  foreach(var lib in libs)foreach(var file in new[]{"steamapps/libraryfolders.vdf","config/libraryfolders.vdf"})try{var f=(Dictionary<string,object>)Vdf(Path.Combine(lib,file))["libraryfolders"]; foreach(var e in f) if(Regex.IsMatch(e.Key,"^[0-9]+$")){ var p=e.Value as string ?? ((Dictionary<string,object>)e.Value)["path"] as string; if(!string.IsNullOrWhiteSpace(p)&&Path.IsPathRooted(p))libraries.Add(p);}}catch(Exception e){if(!(e is InvalidDataException||e is IOException||e is UnauthorizedAccessException||e is ArgumentException||e is KeyNotFoundException||e is InvalidCastException))throw;}
  // installdir must be relative and stay inside steamapps\common. The trailing separator stops
  // "common2\x" passing the prefix test.
  foreach(var lib in libraries)try{var app=(Dictionary<string,object>)Vdf(Path.Combine(lib,"steamapps/appmanifest_2537590.acf"))["AppState"]; if((string)app["appid"]!="2537590")continue; var installdir=(string)app["installdir"]; if(string.IsNullOrWhiteSpace(installdir)||Path.IsPathRooted(installdir))continue; var common=Path.GetFullPath(Path.Combine(lib,"steamapps/common")).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar; var g=Path.GetFullPath(Path.Combine(common,installdir)); if(!g.StartsWith(common,StringComparison.OrdinalIgnoreCase))continue; c.Add(g); steam.Add(g);}catch(Exception e){if(!(e is InvalidDataException||e is IOException||e is UnauthorizedAccessException||e is ArgumentException||e is KeyNotFoundException||e is InvalidCastException))throw;}
  var valid=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
  // Folders on a WindowsApps path are skipped. Steam-confirmed folders pass directly; otherwise a
  // present MicrosoftGame.Config must satisfy Xbox, and without it the candidate must match a
  // given root string exactly.
  foreach(var p in c)try{var f=Path.GetFullPath(p); if(Regex.IsMatch(f,@"\\WindowsApps(\\|$)",RegexOptions.IgnoreCase)||!File.Exists(Path.Combine(f,"FlightSimulator2024.exe")))continue; if(steam.Contains(f)||(File.Exists(Path.Combine(f,"MicrosoftGame.Config"))?Xbox(f):given&&roots.Contains(p)))valid.Add(f);}catch(IOException){}catch(UnauthorizedAccessException){}catch(XmlException){}catch(ArgumentException){}
  // Zero or several matches both throw, with a message telling the user to choose a folder.
  if(valid.Count==1)return valid.First(); throw new InvalidOperationException(valid.Count>1?"Multiple MSFS 2024 installations found. Choose the one you use.":"Choose the folder containing FlightSimulator2024.exe with Browse.");
 }
}
