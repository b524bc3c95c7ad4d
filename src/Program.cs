/*
 * Decrypts a passphrase-protected backup into plain output. It checks a 37-byte header, derives an
 * AES-256 key with PBKDF2-SHA256, and decrypts the body with AES-GCM into a temporary file. Only
 * after the GCM tag verifies does it gunzip that file into the output. The command handler in Main
 * drives the whole path and ends the process with exit codes 2 to 5 for the different failures.
 * HumanBytes formats sizes for the console lines, and ReadLineSecret prompts for the passphrase
 * when neither the option nor the environment supplies one.
 */
using System.CommandLine;
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

// Brivitec encrypted backup decryption CLI.
//
// Format v0x01:
//   [0..3]    magic 'MUBK'
//   [4]       format version = 0x01
//   [5..20]   16-byte salt        (PBKDF2-SHA256)
//   [21..32]  12-byte IV          (GCM nonce)
//   [33..36]  4-byte iter count   (big-endian)
//   [37..N-17] ciphertext (whole gzipped SQL)
//   [N-16..N] 16-byte GCM auth tag
//
// Pipeline: PBKDF2 → AES-256-GCM decrypt → gzip decompress → SQL stream

internal class Program
{
    private static async Task<int> Main(string[] args)
    {
        var root = new RootCommand("Brivitec encrypted backup decryption tool")
        {
            Description =
                "\n" +
                "Brivitec platformundan indirdiğiniz .mbk dosyalarını lokalde decrypt eder.\n" +
                "Brivitec sunucuları bu işlemde aracı OLMAZ — passphrase'iniz makinenizden çıkmaz.\n\n" +
                "Örnek:\n" +
                "  brivitec-backup-decrypt --in db_2026-05-04.mbk\n" +
                "  brivitec-backup-decrypt --in db.mbk --out restored.sql --passphrase $MUBI_PP",
        };

        var inOption = new Option<FileInfo>(new[] { "--in", "-i" }, "Şifreli .mbk dosyası") { IsRequired = true };
        var outOption = new Option<FileInfo?>(new[] { "--out", "-o" }, "Decrypt edilmiş çıktı (varsayılan: input.mbk → input.sql)");
        var passOption = new Option<string?>(new[] { "--passphrase", "-p" }, "Passphrase (girilmezse interaktif sorulur — script'te env var önerilir)");
        root.AddOption(inOption);
        root.AddOption(outOption);
        root.AddOption(passOption);

        // The lambda's three parameters are bound, in order, to the option objects passed after
        // it. Failures call Environment.Exit directly rather than returning a code through
        // InvokeAsync.
        root.SetHandler(async (FileInfo input, FileInfo? output, string? passArg) =>
        {
            var expectedMagic = "MUBK"u8.ToArray();

            if (!input.Exists)
            {
                Console.Error.WriteLine($"❌ Dosya bulunamadı: {input.FullName}");
                Environment.Exit(2);
                return;
            }
            var size = input.Length;
            // 37 header bytes plus the 16-byte GCM tag is the smallest valid file, so a 53-byte
            // file carries an empty ciphertext.
            if (size < 37 + 16)
            {
                Console.Error.WriteLine($"❌ Dosya çok küçük (header + tag = {37 + 16} byte gerekir)");
                Environment.Exit(3);
                return;
            }
            // Without --out, the output sits next to the input with its extension swapped, e.g.
            // db.mbk becomes db.sql.
            output ??= new FileInfo(Path.ChangeExtension(input.FullName, ".sql"));

            await using var src = new FileStream(input.FullName, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024);

            var header = new byte[37];
            if (await src.ReadAsync(header) != header.Length)
            {
                Console.Error.WriteLine("❌ Header okunamadı");
                Environment.Exit(3);
                return;
            }

            for (var i = 0; i < expectedMagic.Length; i++)
            {
                if (header[i] != expectedMagic[i])
                {
                    Console.Error.WriteLine("❌ Bu Brivitec yedek dosyası değil (magic eşleşmiyor)");
                    Environment.Exit(3);
                    return;
                }
            }

            var formatVersion = header[4];
            if (formatVersion != 0x01)
            {
                Console.Error.WriteLine($"❌ Desteklenmeyen format sürümü: 0x{formatVersion:X2}. Bu CLI v0x01 destekliyor — yeni sürüm CLI gerekebilir.");
                Environment.Exit(3);
                return;
            }

            var salt = header.AsSpan(5, 16).ToArray();
            var iv   = header.AsSpan(21, 12).ToArray();
            var iterBytes = header.AsSpan(33, 4).ToArray();
            // The count is stored big-endian, so bytes 00 01 86 A0 are reversed on little-endian
            // machines and read as 100000.
            if (BitConverter.IsLittleEndian) Array.Reverse(iterBytes); // big-endian to int
            var iterations = BitConverter.ToInt32(iterBytes);
            // The bounds also reject negative values, which arise when the top stored bit is set.
            if (iterations < 10_000 || iterations > 10_000_000)
            {
                Console.Error.WriteLine($"❌ Geçersiz iteration count: {iterations}");
                Environment.Exit(3);
                return;
            }

            Console.WriteLine($"📦 Dosya:    {input.Name} ({HumanBytes(size)})");
            Console.WriteLine($"🔐 Format:   v0x{formatVersion:X2}, AES-256-GCM, PBKDF2-{iterations:N0} rounds");
            Console.WriteLine($"💾 Çıktı:    {output.FullName}");
            Console.WriteLine();

            // Resolve passphrase
            var pass = passArg ?? Environment.GetEnvironmentVariable("MUBI_BACKUP_PASSPHRASE");
            // Precedence is the option, then the environment variable, then an interactive prompt.
            // An empty string counts as absent at each step.
            if (string.IsNullOrEmpty(pass))
            {
                Console.Write("🔑 Passphrase girin: ");
                pass = ReadLineSecret();
                Console.WriteLine();
            }
            if (string.IsNullOrEmpty(pass))
            {
                Console.Error.WriteLine("❌ Passphrase gerekli");
                Environment.Exit(4);
                return;
            }

            Console.Write("⏳ Anahtar türetiliyor...");
            var sw = Stopwatch.StartNew();
            // Asking for 32 bytes yields the 256-bit AES key. The salt and iteration count come
            // straight from the header.
            var key = Rfc2898DeriveBytes.Pbkdf2(pass, salt, iterations, HashAlgorithmName.SHA256, 32);
            sw.Stop();
            Console.WriteLine($" ✓ ({sw.ElapsedMilliseconds} ms)");

            var gcm = new GcmBlockCipher(new AesEngine());
            // 128 is the tag length in bits, matching the 16 trailing bytes, and the 12-byte IV
            // serves as the GCM nonce.
            gcm.Init(forEncryption: false, new AeadParameters(new KeyParameter(key), 128, iv));

            // The stream is read to its end, so this total includes the 16 tag bytes. It only
            // scales the progress figure, and the size check keeps it at least 16, so it is never
            // zero.
            var ctLen = size - header.Length;
            // The output is opened, and any existing file truncated, before decryption starts.
            // That is why the failure path below deletes it.
            await using var dst = new FileStream(output.FullName, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024);

            // Decrypted (still gzip-compressed) bytes are buffered in a temporary file, deleted on
            // close, so that nothing is decompressed before the GCM auth tag has been verified and
            // backups beyond the 2 GB array limit fit.
            using var intermediate = new FileStream(Path.GetTempFileName(), FileMode.Open, FileAccess.ReadWrite, FileShare.None, 64 * 1024, FileOptions.DeleteOnClose);
            var buf = new byte[64 * 1024];
            long done = 0;
            long lastReportedPct = -1;
            var decSw = Stopwatch.StartNew();

            // Decrypt (the auth tag check happens at the end via gcm.DoFinal)
            while (true)
            {
                var read = await src.ReadAsync(buf);
                if (read == 0) break;
                // On decryption the GCM cipher holds back its last 16 input bytes as a possible
                // tag until DoFinal. As a result, written can be smaller than read, or zero.
                var outBuf = new byte[gcm.GetUpdateOutputSize(read)];
                var written = gcm.ProcessBytes(buf, 0, read, outBuf, 0);
                if (written > 0) intermediate.Write(outBuf, 0, written);
                done += read;
                // With ctLen 1,000,000 and done 130,000, pct is 13. Rounded down to 10, that
                // exceeds a previous 5, so 13% is printed and 10 is stored.
                var pct = (done * 100L) / ctLen;
                // Prints once for each new 5% step reached, also when a chunk jumps past the
                // exact multiple.
                if (pct - pct % 5 > lastReportedPct)
                {
                    lastReportedPct = pct - pct % 5;
                    Console.Write($"\r🔓 Decrypt + decompress: {pct}%   ");
                }
            }
            // Final tag check
            try
            {
                // DoFinal releases the withheld bytes and compares the tag against the computed
                // one. A mismatch throws InvalidCipherTextException, and nothing has been
                // decompressed by then.
                var finalOut = new byte[gcm.GetOutputSize(0)];
                var finalLen = gcm.DoFinal(finalOut, 0);
                if (finalLen > 0) intermediate.Write(finalOut, 0, finalLen);
            }
            catch (InvalidCipherTextException)
            {
                Console.WriteLine();
                Console.Error.WriteLine("❌ Decrypt başarısız: passphrase yanlış veya dosya bozuk (GCM tag verification failed)");
                // Clean up partial output and the temporary file
                try { dst.Dispose(); intermediate.Dispose(); File.Delete(output.FullName); } catch { }
                // Both streams are disposed before the delete, so the exclusive output handle is
                // released. Disposing the temporary stream also removes its file.
                Environment.Exit(5);
                return;
            }

            // Now decompress into output
            intermediate.Position = 0;
            // Disposing the GZipStream also disposes the intermediate stream it wraps, which
            // deletes the temporary file.
            await using var gz = new GZipStream(intermediate, CompressionMode.Decompress);
            await gz.CopyToAsync(dst);
            await dst.FlushAsync();
            decSw.Stop();

            // The size is read back from disk after the flush, so it reflects the decompressed
            // bytes actually written.
            var outSize = new FileInfo(output.FullName).Length;

            Console.WriteLine();
            Console.WriteLine();
            Console.WriteLine("✅ AES-256-GCM doğrulandı");
            Console.WriteLine($"✅ Decrypt + decompress: {HumanBytes(size)} → {HumanBytes(outSize)}");
            Console.WriteLine($"✅ {output.Name} üretildi ({decSw.ElapsedMilliseconds:N0} ms)");
            Console.WriteLine();
            Console.WriteLine("ℹ Bu işlemde Brivitec sunucuları aracı olmadı.");

            // Cleanup
            Array.Clear(key, 0, key.Length);
        }, inOption, outOption, passOption);

        return await root.InvokeAsync(args);
    }

    /// <summary>
    /// Divides by 1024 until the value drops below 1024. For example, 1536 gives 1.5 KB and
    /// 5,242,880 gives 5.0 MB. Anything past TB falls through to PB.
    /// </summary>
    internal static string HumanBytes(long n)
    {
        if (n < 1024) return $"{n} B";
        string[] units = { "KB", "MB", "GB", "TB" };
        double v = n / 1024.0;
        foreach (var u in units)
        {
            if (v < 1024) return $"{v:0.0} {u}";
            v /= 1024;
        }
        return $"{v:0.0} PB";
    }

    // Cross-platform masked passphrase input. Strips backspaces, doesn't echo —
    // usable when -p / env var not provided.
    internal static string ReadLineSecret()
    {
        var sb = new System.Text.StringBuilder();
        while (true)
        {
            // intercept: true keeps the typed character from being shown on the console.
            var key = Console.ReadKey(intercept: true);
            if (key.Key == ConsoleKey.Enter) break;
            if (key.Key == ConsoleKey.Backspace)
            {
                if (sb.Length > 0) sb.Length--;
                continue;
            }
            // Other control keys, such as Tab or Escape, are ignored rather than added to the
            // passphrase.
            if (!char.IsControl(key.KeyChar)) sb.Append(key.KeyChar);
        }
        return sb.ToString();
    }
}
