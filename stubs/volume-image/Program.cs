// Stand-in for the Windows imaging tool that writes a volume's shadow copy as a VHDX, which
// cannot run here. Usage: volume-image VOLUME TARGET
// It resolves VOLUME ("C:") as .NET does on this system (a folder of that name in the current
// directory off Windows) and writes TARGET as a zip archive of every file on it: not a real VHDX.
using System.IO.Compression;

if (args.Length != 2)
{
    Console.Error.WriteLine("usage: volume-image VOLUME TARGET");
    return 2;
}

var root = Path.GetFullPath(args[0].TrimEnd('\\', '/') + Path.DirectorySeparatorChar);
if (!Directory.Exists(root))
{
    Console.Error.WriteLine($"volume {args[0]} not found");
    return 1;
}

try
{
    if (File.Exists(args[1])) File.Delete(args[1]);
    ZipFile.CreateFromDirectory(root, args[1], CompressionLevel.Fastest, includeBaseDirectory: false);
    Console.WriteLine($"{args[0]} -> {args[1]} ({new FileInfo(args[1]).Length} bytes)");
    return 0;
}
catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
{
    Console.Error.WriteLine(ex.Message);
    return 1;
}
