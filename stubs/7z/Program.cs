// Stand-in for 7-Zip's console program (7z.exe), written from the command lines that
// DORRIBEX.Shared.WPF's ProjectArchiver builds: "a" adds files (a folder's contents through a
// wildcard, with -r, -x! exclusions, -mx level, -p password) to an archive, "x" extracts an
// archive with full paths into -o. The archive work is done by SharpZipLib: the archives are zip
// files, AES-256 encrypted when a password is given, so they round-trip through this program only.
// Output as 7-Zip's: -bsp1 progress lines (" 42% 3 + name"), "Method = ... AES-256" for an encrypted
// archive, "Wrong password" on the error stream; exit codes 0 (ok), 1 (warning), 2 (fatal error),
// 7 (command line error).
using System.Text.RegularExpressions;
using ICSharpCode.SharpZipLib.Zip;

namespace SevenZipStandIn;

public static class Program
{
    private const int Ok = 0, Warning = 1, FatalError = 2, CommandLineError = 7;

    public static int Main(string[] args)
    {
        string command = null, archive = null, output = null, password = null;
        int level = 5;
        bool recurse = false, progress = false;
        var sources = new List<string>();
        var excludes = new List<string>();
        foreach (var arg in args)
        {
            if (arg.StartsWith("-p")) password = arg[2..];
            else if (arg.StartsWith("-o")) output = arg[2..];
            else if (arg.StartsWith("-x!")) excludes.Add(arg[3..]);
            else if (arg.StartsWith("-mx=")) level = Math.Clamp(int.Parse(arg[4..]), 0, 9);
            else if (arg == "-r") recurse = true;
            else if (arg == "-bsp1") progress = true;
            else if (arg is "-y" || arg.StartsWith("-t")) { }
            else if (arg.StartsWith("-"))
                return Fail(CommandLineError, "Command Line Error: Unsupported switch: " + arg);
            else if (command == null) command = arg;
            else if (archive == null) archive = arg;
            else sources.Add(arg);
        }

        Console.WriteLine("7-Zip stand-in (SharpZipLib)");
        Console.WriteLine();
        try
        {
            return command switch
            {
                "a" when archive != null => Add(archive, sources, excludes, recurse, level, password, progress),
                "x" when archive != null => Extract(archive, output ?? Directory.GetCurrentDirectory(), password, progress),
                _ => Fail(CommandLineError, "Command Line Error: Unsupported command: " + command)
            };
        }
        catch (Exception e)
        {
            return Fail(FatalError, "ERROR: " + e.Message);
        }
    }

    private static int Fail(int code, string message)
    {
        Console.Error.WriteLine();
        Console.Error.WriteLine(message);
        return code;
    }

    private static int Add(string archive, List<string> sources, List<string> excludes, bool recurse, int level, string password, bool progress)
    {
        var files = new List<(string Path, string Name)>();
        var missing = 0;
        foreach (var source in sources)
        {
            var cut = source.LastIndexOfAny(['\\', '/']);
            var folder = cut < 0 ? "." : source[..cut];
            var pattern = source[(cut + 1)..];
            if (pattern.IndexOfAny(['*', '?']) < 0)
            {
                if (File.Exists(source)) files.Add((source, pattern));
                else { Console.Error.WriteLine("WARNING: The system cannot find the file specified. : " + source); missing++; }
                continue;
            }
            Collect(new DirectoryInfo(folder), "", Wildcard(pattern), excludes.Select(Wildcard).ToList(), recurse, false, files);
        }

        Console.WriteLine($"Scanning the drive:\n{files.Count(f => f.Path != null)} files\n\nCreating archive: {archive}\n");
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(archive)));
        // An existing archive is updated without the -mx level and without -bsp1 progress lines,
        // whereas 7-Zip shows progress for updates too.
        if (File.Exists(archive))
        {
            using var zip = new ZipFile(archive);
            if (!string.IsNullOrEmpty(password)) zip.Password = password;
            zip.BeginUpdate();
            foreach (var (path, name) in files)
                if (path == null) zip.AddDirectory(name);
                else zip.Add(path, name);
            zip.CommitUpdate();
        }
        else
        {
            long total = files.Where(f => f.Path != null).Sum(f => new FileInfo(f.Path).Length), done = 0;
            using var zip = new ZipOutputStream(File.Create(archive));
            zip.SetLevel(level);
            if (!string.IsNullOrEmpty(password)) zip.Password = password;
            var count = 0;
            foreach (var (path, name) in files)
            {
                var entry = new ZipEntry(path == null ? name + "/" : name) { IsUnicodeText = true };
                if (!string.IsNullOrEmpty(password)) entry.AESKeySize = 256;
                if (path != null)
                {
                    entry.DateTime = File.GetLastWriteTime(path);
                    entry.Size = new FileInfo(path).Length;
                }
                zip.PutNextEntry(entry);
                if (path != null)
                {
                    using (var input = File.OpenRead(path))
                        input.CopyTo(zip);
                    done += entry.Size;
                    count++;
                    if (progress)
                        Console.WriteLine($"{(total == 0 ? 100 : done * 100 / total),3}% {count} + {name}");
                }
                zip.CloseEntry();
            }
        }
        Console.WriteLine(missing == 0 ? "Everything is Ok" : $"WARNINGS for files: {missing}");
        return missing == 0 ? Ok : Warning;
    }

    private static void Collect(DirectoryInfo folder, string prefix, Regex pattern, List<Regex> excludes, bool recurse, bool all, List<(string, string)> files)
    {
        foreach (var item in folder.EnumerateFileSystemInfos().OrderBy(i => i.Name, StringComparer.Ordinal))
        {
            if (excludes.Any(x => x.IsMatch(item.Name)))
                continue;
            var name = prefix + item.Name;
            var match = all || pattern.IsMatch(item.Name);
            if (item is DirectoryInfo dir)
            {
                if (match) files.Add((null, name));
                if (match || recurse)
                    Collect(dir, name + "/", pattern, excludes, recurse, match, files);
            }
            else if (match)
                files.Add((item.FullName, name));
        }
    }

    private static Regex Wildcard(string pattern)
        => new("^" + Regex.Escape(pattern).Replace(@"\*", ".*").Replace(@"\?", ".") + "$", RegexOptions.IgnoreCase);

    private static int Extract(string archive, string output, string password, bool progress)
    {
        Console.WriteLine($"Extracting archive: {archive}");
        if (!File.Exists(archive))
            return Fail(FatalError, "ERROR: The system cannot find the file specified. : " + archive);
        using var zip = new ZipFile(archive);
        var entries = zip.Cast<ZipEntry>().ToList();
        var encrypted = entries.Any(e => e.IsCrypted);
        Console.WriteLine("--");
        Console.WriteLine("Path = " + archive);
        Console.WriteLine("Method = " + (entries.Any(e => e.CompressionMethod == CompressionMethod.Deflated) ? "Deflate" : "Store")
                          + (encrypted ? entries.Any(e => e.AESKeySize > 0) ? " AES-256" : " ZipCrypto" : ""));
        Console.WriteLine();
        // With no -p, an encrypted archive fails at once; 7-Zip would prompt for the password on
        // the console instead.
        if (encrypted && string.IsNullOrEmpty(password))
            return Fail(FatalError, "ERROR: Wrong password : " + entries.First(e => e.IsCrypted).Name);
        zip.Password = password;

        var root = Path.GetFullPath(output) + Path.DirectorySeparatorChar;
        Directory.CreateDirectory(root);
        long total = entries.Sum(e => e.Size), done = 0;
        var count = 0;
        foreach (var entry in entries)
        {
            var target = Path.GetFullPath(Path.Combine(root, entry.Name.Replace('/', Path.DirectorySeparatorChar)));
            if (!target.StartsWith(root))
                continue;
            if (entry.IsDirectory)
            {
                Directory.CreateDirectory(target);
                continue;
            }
            Stream input;
            try
            {
                input = zip.GetInputStream(entry);
            }
            catch (ZipException) when (entry.IsCrypted)
            {
                return Fail(FatalError, "ERROR: Wrong password : " + entry.Name);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            using (input)
            using (var file = File.Create(target))
                input.CopyTo(file);
            File.SetLastWriteTime(target, entry.DateTime);
            done += entry.Size;
            count++;
            if (progress)
                Console.WriteLine($"{(total == 0 ? 100 : done * 100 / total),3}% {count} - {entry.Name}");
        }
        Console.WriteLine("Everything is Ok");
        Console.WriteLine();
        Console.WriteLine($"Files: {count}");
        return Ok;
    }
}
