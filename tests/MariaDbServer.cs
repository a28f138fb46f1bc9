using System.Diagnostics;

namespace KopiaCentral.Tests;

/// <summary>
/// A MariaDB server of the tests' own (Debian's mariadb-server): its own data folder and port on
/// 127.0.0.1, a user "backup" with a password, and two databases with a table each.
/// </summary>
public sealed class MariaDbServer : IDisposable
{
    public int Port { get; } = StandIns.FreePort();
    public string Folder { get; } = StandIns.NewTempDir();
    private readonly Process _server;

    public MariaDbServer()
    {
        // --no-defaults keeps system option files out, so only the arguments given here configure
        // this instance.
        Run("mariadb-install-db", "--no-defaults", $"--datadir={Folder}/data", "--user=root", "--auth-root-authentication-method=normal");
        var psi = new ProcessStartInfo("mariadbd") { RedirectStandardError = true, RedirectStandardOutput = true };
        foreach (var a in new[]
                 {
                     "--no-defaults", $"--datadir={Folder}/data", $"--port={Port}", "--bind-address=127.0.0.1",
                     $"--socket={Folder}/sock", "--user=root", $"--pid-file={Folder}/pid", $"--log-error={Folder}/err.log",
                 })
            psi.ArgumentList.Add(a);
        _server = Process.Start(psi)!;
        // Seeding waits until the TCP port accepts connections, which is taken as the sign the
        // server is up.
        StandIns.WaitForPort(Port);
        // The backup user gets the password "pw" for both the '%' and 'localhost' host patterns.
        // The seed gives shop.orders two rows and blog.posts one; the restore test later counts
        // the two.
        Sql("CREATE USER 'backup'@'%' IDENTIFIED BY 'pw'; GRANT ALL ON *.* TO 'backup'@'%';" +
            "CREATE USER 'backup'@'localhost' IDENTIFIED BY 'pw'; GRANT ALL ON *.* TO 'backup'@'localhost';" +
            "CREATE DATABASE shop; CREATE TABLE shop.orders (id INT PRIMARY KEY, item VARCHAR(20));" +
            "INSERT INTO shop.orders VALUES (1,'libro'),(2,'penna');" +
            "CREATE DATABASE blog; CREATE TABLE blog.posts (id INT PRIMARY KEY); INSERT INTO blog.posts VALUES (7);");
    }

    /// <summary>Runs SQL as root over the socket; returns what the client printed.</summary>
    public string Sql(string sql, string? database = null, string? input = null)
    {
        // --batch and --skip-column-names reduce output to bare values, so SELECT COUNT(*) prints
        // just "2" and a newline.
        var args = new List<string> { "--no-defaults", $"--socket={Folder}/sock", "-u", "root", "--batch", "--skip-column-names" };
        // When input is given, the statements come from standard input and sql is not used. A
        // database name is appended as the client's default database.
        if (input is null) args.AddRange(["-e", sql]);
        if (database is not null) args.Add(database);
        return Run("mariadb", [.. args], input);
    }

    private static string Run(string file, string[] args, string? input = null)
    {
        var psi = new ProcessStartInfo(file) { RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = input is not null };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        if (input is not null)
        {
            p.StandardInput.Write(input);
            p.StandardInput.Close();
        }
        // Both streams are read asynchronously before WaitForExit, so a full pipe buffer cannot
        // stall the child while this thread waits.
        var output = p.StandardOutput.ReadToEndAsync();
        var error = p.StandardError.ReadToEndAsync();
        p.WaitForExit();
        if (p.ExitCode != 0) throw new InvalidOperationException($"{file} failed: {error.Result}");
        return output.Result;
    }

    /// <summary>
    /// Overload for calls that send nothing on standard input.
    /// </summary>
    private static string Run(string file, params string[] args) => Run(file, args, null);

    public void Dispose() => StandIns.Stop(_server);
}
