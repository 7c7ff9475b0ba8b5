/*
 * Stores named values as indented JSON rows in one SQLite table inside a folder, opening a fresh
 * unpooled connection for every call. A static reader maps the newest row of another SQLite file's
 * data table into a GameState. ValidationFiles resolves a validation folder that depends on
 * whether the store sits at its default location, and copies .dat files from an install directory
 * only in that case.
 */
using System.Data;
using System.IO;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using JukeboxBingo.Core;
namespace JukeboxBingo.Wpf;
public sealed class Store{public string Folder{get;}
 public static string DefaultFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"SOLVERO Software","JukeboxBingo.NET10");
 /// <summary>
 /// Case-insensitive full-path comparison; ValidationFiles uses it to choose where validation files
 /// live.
 /// </summary>
 public bool IsDefaultLocation => Path.GetFullPath(Folder).Equals(Path.GetFullPath(DefaultFolder),StringComparison.OrdinalIgnoreCase);
 public string DatabasePath => Path.Combine(Folder,"jukebox.db3");
 static readonly JsonSerializerOptions Json=new(){WriteIndented=true};
 /// <summary>
 /// The native SQLite provider is initialised before the first connection opens; name is the
 /// primary key, which lets Save overwrite rather than duplicate.
 /// </summary>
 public Store(string folder){Folder=Path.GetFullPath(folder);Directory.CreateDirectory(Folder);SQLitePCL.Batteries_V2.Init();using var c=Open();using var m=c.CreateCommand();m.CommandText="CREATE TABLE IF NOT EXISTS state (name TEXT PRIMARY KEY, json TEXT NOT NULL)";m.ExecuteNonQuery();}
 /// <summary>
 /// With pooling off, disposing each connection releases the database file.
 /// </summary>
 SqliteConnection Open(){var b=new SqliteConnectionStringBuilder{DataSource=DatabasePath,Pooling=false};var c=new SqliteConnection(b.ToString());c.Open();return c;}
 /// <summary>
 /// Upsert: saving the same name twice keeps one row holding the latest JSON.
 /// </summary>
 public void Save<T>(string name,T value){using var c=Open();using var m=c.CreateCommand();m.CommandText="INSERT INTO state(name,json) VALUES ($n,$j) ON CONFLICT(name) DO UPDATE SET json=excluded.json";m.Parameters.AddWithValue("$n",name);m.Parameters.AddWithValue("$j",JsonSerializer.Serialize(value,Json));m.ExecuteNonQuery();}
 /// <summary>
 /// A missing row, or a non-string scalar, returns default(T), which is null for reference types.
 /// </summary>
 public T? Load<T>(string name){using var c=Open();using var m=c.CreateCommand();m.CommandText="SELECT json FROM state WHERE name=$n";m.Parameters.AddWithValue("$n",name);return m.ExecuteScalar() is string j?JsonSerializer.Deserialize<T>(j):default;}
 public string Integrity(){using var c=Open();using var m=c.CreateCommand();m.CommandText="PRAGMA integrity_check";return(string)m.ExecuteScalar()!;}
 public static GameState ImportLegacy(string path){SQLitePCL.Batteries_V2.Init();var b=new SqliteConnectionStringBuilder{DataSource=Path.GetFullPath(path),Mode=SqliteOpenMode.ReadOnly,Pooling=false};
 // Only the row with the highest id is read.
 using var c=new SqliteConnection(b.ToString());c.Open();using var m=c.CreateCommand();m.CommandText="SELECT * FROM data ORDER BY id DESC LIMIT 1";using var r=m.ExecuteReader();
 // Maps DBNull to an empty string, so absent columns split into a single empty entry.
 if(!r.Read())throw new InvalidDataException("No saved legacy game.");string text(string name)=>r[name] is DBNull?"":Convert.ToString(r[name])??"";
 var paths=text("saved_Questions_file").Split('|');var artists=text("saved_Questions_artist").Split('|');var titles=text("saved_Questions_title").Split('|');
 if(paths.All(string.IsNullOrWhiteSpace))throw new InvalidDataException("No saved tracks in legacy game.");
 // A count of zero or less falls back to the number of path entries; "a||b" gives 3.
 var count=Convert.ToInt32(r["saved_videogoodcnt"]);if(count<=0)count=paths.Length;
 if(paths.Length<count||artists.Length<count||titles.Length<count)throw new InvalidDataException("Saved legacy tracks are inconsistent.");
 // Blank paths are skipped, but indexes into the three parallel lists stay aligned.
 var legacy=new GameState{Current=Convert.ToInt32(r["saved_CurrentQ"]),Tracks=Enumerable.Range(0,count).Where(i=>!string.IsNullOrWhiteSpace(paths[i])).Select(i=>new Track(paths[i],artists[i],titles[i])).ToList(),Pattern=text("saved_ComboBox_jbb"),VerificationFile=text("saved_verification_file"),Log=text("saved_winnertext")};
 // Current indexes the raw list, blanks included, and is remapped to the index among kept tracks;
 // paths a, blank, b with Current 2 count two non-blank entries, giving 1, while -1 stays -1.
 legacy.Current=Math.Clamp(legacy.Current,-1,count-1);legacy.Current=paths.Take(legacy.Current+1).Count(p=>!string.IsNullOrWhiteSpace(p))-1;
 // Stored cell counts 9, 16 and 25 become grid sizes 3, 4 and 5; any other value yields 5.
 var rows=Convert.ToInt32(r["saved_number_of_rows_per_card"]);legacy.GridSize=rows is 9 or 16 or 25 ? (int)Math.Sqrt(rows) : 5;
 legacy.Played=text("saved_list_of_played").Split('|',StringSplitOptions.RemoveEmptyEntries).ToHashSet(StringComparer.OrdinalIgnoreCase);
 return legacy;
 }
}
public static partial class ValidationFiles{public const string InstalledDirectory="C:\\Jukebox Bingo\\validation files";
 public static string EnsureNumbered(Store store,bool forWriting=false)=>Ensure(store,forWriting,"Bingo");
 /// <summary>
 /// At the default location the folder sits beside the executable; otherwise it sits inside the
 /// store folder.
 /// </summary>
 public static string DirectoryFor(Store store)=>Path.Combine(store.IsDefaultLocation?AppContext.BaseDirectory:store.Folder,"validation files");
 static bool Same(string first,string second){using var a=File.OpenRead(first);using var b=File.OpenRead(second);return System.Security.Cryptography.SHA256.HashData(a).SequenceEqual(System.Security.Cryptography.SHA256.HashData(b));}
 public static string Ensure(Store store,bool forWriting=false)=>Ensure(store,forWriting,null);
 /// <summary>
 /// Only the default location copies installed files; other locations just create the folder.
 /// </summary>
 public static string Ensure(Store store,bool forWriting,string? subfolder){
 var dir=Path.Combine(DirectoryFor(store),subfolder??"");
 if(store.IsDefaultLocation)CopyExisting(Path.Combine(InstalledDirectory,subfolder??""),dir);else Directory.CreateDirectory(dir);
 return dir;}
 public static void CopyExisting(string source,string destination){
 Directory.CreateDirectory(destination);
 if(!Directory.Exists(source))return;
 foreach(var file in Directory.EnumerateFiles(source,"*.dat")){
  var name=Path.GetFileName(file);
  var target=Path.Combine(destination,name);
  var index=0;
  // An identical existing file stops the search with no copy; a differing one tries
  // preserved_1_name, then preserved_2_name, until a free name or identical copy turns up.
  while(File.Exists(target)){
   if(Same(file,target))break;
   target=Path.Combine(destination,$"preserved_{++index}_{name}");
  }
  if(!File.Exists(target))File.Copy(file,target);}
 }
}
