/*
 * Runs the built TokenAuthCli.dll as a separate dotnet process, with a fresh temporary directory
 * as its working directory for each test, and checks each command's trimmed standard output and
 * exit code. Register first asks the CLI for an address's key with emailkey, then passes that key
 * to register. ReadStore and WriteStore decrypt and re-encrypt the store file under a fixed
 * entropy and the LocalMachine scope. With them, tests can expire records, change their HardwareId
 * or replace the store's layout directly. Dispose deletes the directory after each test.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Xunit;

public sealed class ProgramTests : IDisposable
{
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("TokenAuthCli.v1");
    private readonly string workDirectory = Directory.CreateTempSubdirectory("tokenauthcli-").FullName;

    /// <summary>
    /// Path.Combine drops workDirectory when the second part is rooted, as this one is on Windows.
    /// Elsewhere backslashes are not separators, so the whole string becomes one folder name inside
    /// workDirectory.
    /// </summary>
    private string StorageDirectory => Path.Combine(workDirectory, @"C:\Smart\util\tokenauthcli");

    private string StoragePath => Path.Combine(StorageDirectory, "auth.dat");

    public void Dispose()
    {
        Directory.Delete(workDirectory, true);
    }

    private (string Output, int ExitCode) Run(params string[] args)
    {
        var startInfo = new ProcessStartInfo("dotnet") { WorkingDirectory = workDirectory, RedirectStandardOutput = true };
        startInfo.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "TokenAuthCli.dll"));
        foreach (var arg in args)
        {
            startInfo.ArgumentList.Add(arg);
        }

        using var process = Process.Start(startInfo)!;
        // Reading all output before WaitForExit keeps a full pipe buffer from blocking the child
        // while the test waits on it.
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        // Trim strips the trailing newline, so results compare as bare words such as "OK".
        return (output.Trim(), process.ExitCode);
    }

    private string Register(string email, string token)
    {
        var key = Run("emailkey", "--email", email).Output;
        return Run("register", "--user", "u", "--email", email, "--token", token, "--key", key).Output;
    }

    private JsonObject ReadStore()
    {
        var plain = ProtectedData.Unprotect(File.ReadAllBytes(StoragePath), Entropy, DataProtectionScope.LocalMachine);
        return JsonNode.Parse(plain)!.AsObject();
    }

    private void WriteStore(JsonNode json)
    {
        var plain = Encoding.UTF8.GetBytes(json.ToJsonString());
        File.WriteAllBytes(StoragePath, ProtectedData.Protect(plain, Entropy, DataProtectionScope.LocalMachine));
    }

    [Fact]
    public void EmailKeyIsNormalizedPerAddressAndNeedsEmail()
    {
        // A leading space and mixed case must give the same key as the lowercase address, so the
        // address is normalized before the key is derived.
        var key = Run("emailkey", "--email", " Ana@Example.com");

        Assert.Matches("^[0-9A-F]{8}$", key.Output);
        Assert.Equal(0, key.ExitCode);
        Assert.Equal(key.Output, Run("emailkey", "--email", "ana@example.com").Output);
        Assert.NotEqual(key.Output, Run("emailkey", "--email", "bia@example.com").Output);
        Assert.Equal(("INVALID_SIG", 1), Run("emailkey"));
    }

    [Fact]
    public void RegisterStoresTokenPerAddressOnlyWithItsKey()
    {
        Assert.Equal("OK", Register("ana@example.com", "TA"));
        Assert.Equal("OK", Register("bia@example.com", "TB"));

        Assert.Equal(("TA", 0), Run("get", "--email", "ANA@example.com"));
        Assert.Equal(("TB", 0), Run("get", "--email", "Bia@Example.com"));

        Assert.Equal(("INVALID_SIG", 1), Run("register", "--user", "u", "--email", "caio@example.com", "--token", "TC", "--key", "00000000"));
        Assert.Equal(("NOT_FOUND", 1), Run("get", "--email", "caio@example.com"));
        var key = Run("emailkey", "--email", "caio@example.com").Output;
        // A correct key without --token is still refused.
        Assert.Equal(("INVALID_SIG", 1), Run("register", "--user", "u", "--email", "caio@example.com", "--key", key));
    }

    [Fact]
    public void MissingOrUnknownCommandAndUnknownAddressGiveNotFound()
    {
        Assert.Equal(("NOT_FOUND", 1), Run());
        Assert.Equal(("NOT_FOUND", 1), Run("delete", "--email", "ana@example.com"));
        Assert.Equal(("NOT_FOUND", 1), Run("get", "--email", "ana@example.com"));
    }

    [Fact]
    public void GetRefusesExpiredForeignOrUnreadableStore()
    {
        Assert.Equal("OK", Register("ana@example.com", "TA"));
        var store = ReadStore();
        // This record node belongs to store, so changing its fields changes what WriteStore
        // serializes.
        var record = store["Records"]!["ana@example.com"]!;

        record["ExpiresAt"] = DateTime.Today.AddDays(-1).ToString("O");
        WriteStore(store);
        Assert.Equal(("EXPIRED", 1), Run("get", "--email", "ana@example.com"));

        record["ExpiresAt"] = DateTime.Today.AddDays(1).ToString("O");
        record["HardwareId"] = "outra-maquina";
        WriteStore(store);
        Assert.Equal(("SECURITY_BREACH", 1), Run("get", "--email", "ana@example.com"));

        // Bytes that were never protected make decryption fail, and both get and register report
        // SECURITY_BREACH.
        File.WriteAllBytes(StoragePath, Encoding.UTF8.GetBytes("lixo que nao foi protegido"));
        Assert.Equal(("SECURITY_BREACH", 1), Run("get", "--email", "ana@example.com"));
        Assert.Equal("SECURITY_BREACH", Register("bia@example.com", "TB"));
        Assert.Contains("LoadEncrypted falhou", File.ReadAllText(Path.Combine(StorageDirectory, "tokenauthcli.log")));
    }

    [Fact]
    public void GetReadsLegacySingleRecordStore()
    {
        Assert.Equal("OK", Register("ana@example.com", "TA"));
        // The top level becomes one bare record with no Records map, and get must still return its
        // token.
        WriteStore(ReadStore()["Records"]!["ana@example.com"]!.DeepClone());

        Assert.Equal(("TA", 0), Run("get", "--email", "ana@example.com"));
    }
}
