/*
 * Writes backups in the .mbk format into a per-test temp directory, runs the built
 * backup-decrypt.dll through `dotnet` as a child process, and checks its exit code, stderr text
 * and the restored SQL file. MakeBackup encrypts SQL with a chosen passphrase, Write saves it, and
 * Run starts the program with arguments and an optional passphrase in the environment. The fault
 * cases corrupt single header fields at fixed offsets. xUnit creates a new instance for each test,
 * so each test gets its own directory and a heapLimit that starts out null.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

// Runs the built program as a user does and checks exit code, output and files.
public class DecryptTests : IDisposable
{
    private const string Sql = "CREATE TABLE t (id INT, ad TEXT);\nINSERT INTO t VALUES (1, 'Çağrı');\nINSERT INTO t VALUES (2, 'Şule');\n";
    private const string Pass = "Gizli Şifre: çığöüİ";
    /// <summary>
    /// Each instance creates one fresh directory, and Dispose deletes it with everything in it.
    /// </summary>
    private readonly DirectoryInfo dir = Directory.CreateTempSubdirectory("mbk-");
    // Caps the program's GC heap when set, so that a run shows whether a backup is held in memory whole.
    private string? heapLimit;

    public void Dispose() => dir.Delete(recursive: true);

    // Builds a .mbk as the header comment of Program.cs lays it out, with .NET's own crypto.
    private static byte[] MakeBackup(string sql, string pass)
    {
        var gz = new MemoryStream();
        using (var z = new GZipStream(gz, CompressionLevel.Optimal)) z.Write(Encoding.UTF8.GetBytes(sql));
        var plain = gz.ToArray();
        var salt = RandomNumberGenerator.GetBytes(16);
        var iv = RandomNumberGenerator.GetBytes(12);
        // Writes 10,000 into both the key derivation and the header, so the program derives the
        // same key from the stored count.
        var key = Rfc2898DeriveBytes.Pbkdf2(pass, salt, 10_000, HashAlgorithmName.SHA256, 32);
        var ct = new byte[plain.Length];
        var tag = new byte[16];
        using (var aes = new AesGcm(key, 16)) aes.Encrypt(iv, plain, ct, tag);
        var iter = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(iter, 10_000);
        // Header layout: magic at bytes 0–3, version at 4, salt at 5–20, IV at 21–32, big-endian
        // iteration count at 33–36, then ciphertext, then the 16-byte tag. The header is 37 bytes,
        // and 53 bytes including the tag.
        return [.. "MUBK"u8, 0x01, .. salt, .. iv, .. iter, .. ct, .. tag];
    }

    // INSERT lines with random hex, which gzip cannot shrink much.
    private static string RandomInserts(int count)
    {
        var sql = new StringBuilder();
        // Each line is about 99 bytes once the index has six digits, so 600,000 lines come to
        // roughly 59 MB of SQL.
        for (var i = 0; i < count; i++) sql.Append($"INSERT INTO t VALUES ({i}, '{RandomNumberGenerator.GetHexString(64)}');\n");
        return sql.ToString();
    }

    /// <summary>
    /// Returns the exit code, all of stdout and all of stderr, and blocks until the process exits.
    /// </summary>
    private (int Code, string Out, string Err) Run(string? envPass, params string[] args)
    {
        var psi = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
        };
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "backup-decrypt.dll"));
        foreach (var a in args) psi.ArgumentList.Add(a);
        // Removes any passphrase inherited from the test runner's environment, so that only
        // envPass can supply one.
        psi.Environment.Remove("MUBI_BACKUP_PASSPHRASE");
        if (envPass != null) psi.Environment["MUBI_BACKUP_PASSPHRASE"] = envPass;
        if (heapLimit != null) psi.Environment["DOTNET_GCHeapHardLimit"] = heapLimit;
        using var p = Process.Start(psi)!;
        // Reads stderr asynchronously while stdout is read to the end. If both were read one after
        // the other, a child that filled the stderr pipe would block, and so would the test.
        var err = p.StandardError.ReadToEndAsync();
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, output, err.Result);
    }

    private string Write(string name, byte[] data)
    {
        var path = Path.Combine(dir.FullName, name);
        File.WriteAllBytes(path, data);
        return path;
    }

    [Fact]
    public void PassphraseOption_WritesSqlBesideInput()
    {
        var input = Write("x.mbk", MakeBackup(Sql, Pass));

        var (code, _, err) = Run(null, "--in", input, "-p", Pass);

        Assert.True(code == 0, err);
        Assert.Equal(Sql, File.ReadAllText(Path.Combine(dir.FullName, "x.sql")));
    }

    [Fact]
    public void EnvironmentPassphrase_WritesToOut()
    {
        var input = Write("x.mbk", MakeBackup(Sql, Pass));
        var output = Path.Combine(dir.CreateSubdirectory("restored").FullName, "db.sql");

        var (code, _, err) = Run(Pass, "--in", input, "--out", output);

        Assert.True(code == 0, err);
        Assert.Equal(Sql, File.ReadAllText(output));
    }

    [Theory]
    [InlineData("missing", 2, "Dosya bulunamadı")]
    [InlineData("short", 3, "Dosya çok küçük")]
    [InlineData("magic", 3, "magic eşleşmiyor")]
    [InlineData("version", 3, "Desteklenmeyen format sürümü: 0x02")]
    [InlineData("iterations", 3, "Geçersiz iteration count: 5000")]
    [InlineData("highbit", 3, "Geçersiz iteration count: -")]
    public void BadInput_IsRefused(string fault, int expectedCode, string message)
    {
        var data = MakeBackup(Sql, Pass);
        switch (fault)
        {
            // 52 bytes is one byte below header plus tag, even though the magic, version and
            // iteration count stay valid.
            case "short": data = data[..52]; break;
            case "magic": data[0] = (byte)'X'; break;
            case "version": data[4] = 0x02; break;
            // Offset 33 is the start of the iteration count, so this keeps a well-formed value
            // that is below the 10,000 used to encrypt.
            case "iterations": BinaryPrimitives.WriteInt32BigEndian(data.AsSpan(33), 5_000); break;
            // Setting the top bit turns 10,000 (0x00002710) into 0x80002710, which is negative as
            // a signed Int32. The expected message therefore only checks for the minus sign.
            case "highbit": data[33] |= 0x80; break;
        }
        var input = fault == "missing" ? Path.Combine(dir.FullName, "none.mbk") : Write("x.mbk", data);

        var (code, _, err) = Run(null, "--in", input, "-p", Pass);

        Assert.Equal(expectedCode, code);
        Assert.Contains(message, err);
    }

    [Fact]
    public void WrongPassphrase_FailsWithoutOutput()
    {
        var input = Write("x.mbk", MakeBackup(Sql, Pass));

        var (code, _, err) = Run(null, "--in", input, "-p", "yanlış");

        Assert.Equal(5, code);
        Assert.Contains("GCM tag verification failed", err);
        // A failed tag check must not leave a partial or unverified x.sql beside the input.
        Assert.False(File.Exists(Path.Combine(dir.FullName, "x.sql")));
    }

    [Fact]
    public void Help_ListsOptions_AndInIsRequired()
    {
        var (code, output, _) = Run(null, "--help");
        Assert.Equal(0, code);
        Assert.Contains("--in", output);
        Assert.Contains("--out", output);
        Assert.Contains("--passphrase", output);

        (code, _, var err) = Run(null);
        Assert.Equal(1, code);
        Assert.Contains("Option '--in' is required.", err);
    }

    [Fact]
    public void BackupLargerThanTheHeap_IsDecrypted()
    {
        var sql = RandomInserts(600_000);
        var input = Write("big.mbk", MakeBackup(sql, Pass));
        // 0x1000000 is 16 MiB, well below the roughly 59 MB of SQL, so the run only succeeds if
        // the program does not hold the whole backup in memory.
        heapLimit = "0x1000000"; // 16 MB, below the backup's size

        var (code, _, err) = Run(null, "--in", input, "-p", Pass);

        Assert.True(code == 0, err);
        Assert.Equal(sql, File.ReadAllText(Path.Combine(dir.FullName, "big.sql")));
    }

    [Fact]
    public void Progress_ShowsStepsAChunkJumpsPast()
    {
        var input = Write("big.mbk", MakeBackup(RandomInserts(7_700), Pass));

        var (code, output, err) = Run(null, "--in", input, "-p", Pass);

        Assert.True(code == 0, err);
        var steps = Regex.Matches(output, @"Decrypt \+ decompress: (\d+)%").Select(m => int.Parse(m.Groups[1].Value));
        // About 760 KB of SQL must yield at least three distinct progress lines below 100%. A
        // single jump from 0 to 100 fails this.
        Assert.True(steps.Count(s => s < 100) >= 3, output);
    }
}
