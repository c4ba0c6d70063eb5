/*
 * A command-line store that keeps one token per email address, encrypted on disk with Windows
 * DPAPI and bound to the machine it was registered on. Main reads a command word and hands the
 * remaining `--name value` pairs to Register, Get or EmailKey. Each command answers with a status
 * word or the requested value on standard output, plus an exit code. Register and Get both pass
 * through LoadEncrypted, which decrypts and deserializes the whole store; Register then rewrites
 * the entire file through SaveEncrypted. EmailKey derives the per-email key that Register
 * requires, so a key must be obtained before a registration can succeed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

internal static partial class Program
{
    /// <summary>
    /// Mixed into every email key, so changing it makes every key issued earlier fail in Register.
    /// </summary>
    private const string SecretKey = "<secret-key>";
    private const string StorageDirectory = @"C:\Smart\util\tokenauthcli";
    private const string FileName = "auth.dat";
    private const string LogFileName = "tokenauthcli.log";
    /// <summary>
    /// These status words are the output contract read by callers; each is paired with a nonzero
    /// exit code except OK.
    /// </summary>
    private const string NOT_FOUND = "NOT_FOUND";
    private const string EXPIRED = "EXPIRED";
    private const string SECURITY_BREACH = "SECURITY_BREACH";
    private const string INVALID_SIG = "INVALID_SIG";
    private const string OK = "OK";

    /// <summary>
    /// Exit codes are 0 for success, 1 for a handled refusal and 2 for any exception that escapes a
    /// command.
    /// </summary>
    private static int Main(string[] args)
    {
        Log($"Main iniciado. Args recebidos: {string.Join(" ", args)}");

        if (args.Length == 0)
        {
            Log("Main finalizado com NOT_FOUND: nenhum comando informado.");
            Console.WriteLine(NOT_FOUND);
            return 1;
        }

        try
        {
            // The command word is matched case-insensitively, and everything after it is parsed as
            // options, so "GET --email x" works.
            var command = args[0].Trim().ToLowerInvariant();
            var parameters = ParseArgs(args[1..]);
            Log($"Comando identificado: {command}. Quantidade de parametros: {parameters.Count}.");

            var exitCode = command switch
            {
                "register" => Register(parameters),
                "get" => Get(parameters),
                "emailkey" => EmailKey(parameters),
                _ => PrintAndReturn(NOT_FOUND, 1)
            };

            Log($"Main finalizado. Comando: {command}. ExitCode: {exitCode}.");
            return exitCode;
        }
        catch (Exception ex)
        {
            // Any unexpected exception, including I/O or JSON errors not caught lower down, is
            // reported to the caller as SECURITY_BREACH.
            Log($"Excecao em Main: {ex}");
            Console.WriteLine(SECURITY_BREACH);
            return 2;
        }
    }

    /// <summary>
    /// Requires user, email, token and key, checks the key against the one derived from the email,
    /// and then upserts the record into the stored set.
    /// </summary>
    private static int Register(Dictionary<string, string> parameters)
    {
        Log($"Register iniciado. Chaves recebidas: {string.Join(",", parameters.Keys)}");

        if (!parameters.TryGetValue("user", out var user)
            || !parameters.TryGetValue("email", out var email)
            || !parameters.TryGetValue("token", out var token)
            || !parameters.TryGetValue("key", out var key))
        {
            Log("Register com parametros ausentes (user/email/token/key).");
            return PrintAndReturn(INVALID_SIG, 1);
        }

        var expectedEmailKey = GenerateEmailKey(email, SecretKey);
        // Passes only when the caller presents the same value EmailKey prints for this email;
        // trimming and case are ignored by the comparison.
        if (!FixedTimeEqualsString(key, expectedEmailKey))
        {
            Log("Register falhou: chave informada diferente da chave esperada.");
            return PrintAndReturn(INVALID_SIG, 1);
        }

        // The id captured here is stored in the record, and Get later refuses the token unless the
        // current machine reports the same id.
        var hardwareId = GetHardwareId();
        if (string.IsNullOrWhiteSpace(hardwareId))
        {
            Log("Register falhou: hardwareId vazio.");
            return PrintAndReturn(SECURITY_BREACH, 1);
        }

        var normalizedEmail = email.Trim().ToLowerInvariant();
        // ExpiresAt is 23:59:59 of the current local day, so a token registered at 10:00 stays
        // readable for about 14 hours, not 24.
        var record = new TokenRecord
        {
            User = user,
            Email = normalizedEmail,
            Token = token,
            HardwareId = hardwareId,
            ExpiresAt = DateTime.Today.AddDays(1).AddSeconds(-1)
        };

        var store = LoadEncrypted(out var loadError);
        // Aborting here keeps an unreadable file from being overwritten by a store that holds only
        // this one record.
        if (loadError)
        {
            Log("Register abortado: falha ao ler auth.dat (erro criptografico/estrutura). Retornando SECURITY_BREACH.");
            return PrintAndReturn(SECURITY_BREACH, 1);
        }

        // The normalized email is the key, so registering the same address again replaces its
        // previous token and hardware id.
        store.Records[normalizedEmail] = record;

        SaveEncrypted(store);
        Log($"Register concluido com sucesso para email: {normalizedEmail}. Registros totais: {store.Records.Count}.");
        Console.WriteLine(OK);
        return 0;
    }

    /// <summary>
    /// Checks run in a fixed order: missing email, unreadable store, unknown email, expiry, then
    /// hardware mismatch; the first failure decides the output.
    /// </summary>
    private static int Get(Dictionary<string, string> parameters)
    {
        Log($"Get iniciado. Chaves recebidas: {string.Join(",", parameters.Keys)}");

        if (!parameters.TryGetValue("email", out var email) || string.IsNullOrWhiteSpace(email))
        {
            Log("Get retornando NOT_FOUND: parametro --email ausente ou vazio.");
            return PrintAndReturn(NOT_FOUND, 1);
        }

        var store = LoadEncrypted(out var loadError);
        if (loadError)
        {
            Log("Get abortado: falha ao ler auth.dat (erro criptografico/estrutura). Retornando SECURITY_BREACH.");
            return PrintAndReturn(SECURITY_BREACH, 1);
        }

        var normalizedEmail = email.Trim().ToLowerInvariant();
        if (!store.Records.TryGetValue(normalizedEmail, out var record))
        {
            Log($"Get retornando NOT_FOUND: email nao encontrado no arquivo. Email: {normalizedEmail}. Registros atuais: {store.Records.Count}.");
            return PrintAndReturn(NOT_FOUND, 1);
        }

        // Uses local time, matching the local-time expiry that Register stores.
        if (DateTime.Now > record.ExpiresAt)
        {
            Log($"Get retornando EXPIRED para email: {normalizedEmail}. ExpiresAt: {record.ExpiresAt:O}. Agora: {DateTime.Now:O}.");
            return PrintAndReturn(EXPIRED, 1);
        }

        var currentHardwareId = GetHardwareId();
        // The comparison ignores case, and an empty current id is treated as a mismatch rather
        // than a match.
        if (string.IsNullOrWhiteSpace(currentHardwareId) || !string.Equals(record.HardwareId, currentHardwareId, StringComparison.OrdinalIgnoreCase))
        {
            Log($"Get retornando SECURITY_BREACH para email: {normalizedEmail}. Hardware salvo: {record.HardwareId}. Hardware atual: {currentHardwareId}.");
            return PrintAndReturn(SECURITY_BREACH, 1);
        }

        Log($"Get concluido com sucesso para email: {normalizedEmail}.");
        // Write without a newline lets a caller capture the token byte for byte.
        Console.Write(record.Token);
        return 0;
    }

    /// <summary>
    /// Prints the key Register will demand for the given email; it does not look at the store.
    /// </summary>
    private static int EmailKey(Dictionary<string, string> parameters)
    {
        Log($"EmailKey iniciado. Chaves recebidas: {string.Join(",", parameters.Keys)}");

        if (!parameters.TryGetValue("email", out var email) || string.IsNullOrWhiteSpace(email))
        {
            Log("EmailKey retornando INVALID_SIG: parametro --email ausente ou vazio.");
            return PrintAndReturn(INVALID_SIG, 1);
        }

        var key = GenerateEmailKey(email, SecretKey);
        Log("EmailKey concluido com sucesso.");
        Console.Write(key);
        return 0;
    }

    /// <summary>
    /// A polynomial hash over "email|secret": starting from 7, each char does hash = (hash*31 + c)
    /// mod int.MaxValue, so a first char 'a' (97) gives 7*31+97 = 314. The long holds hash*31
    /// without overflow, because hash stays below int.MaxValue.
    /// </summary>
    private static string GenerateEmailKey(string email, string secretKey)
    {
        long hash = 7;
        var normalizedInput = $"{email.Trim().ToLowerInvariant()}|{secretKey}";

        foreach (var c in normalizedInput)
        {
            hash = (hash * 31 + c) % int.MaxValue;
        }

        // Because hash is below 0x7FFFFFFF, this always gives exactly 8 uppercase hex digits; for
        // example, 314 becomes "0000013A".
        var key = hash.ToString("X8", CultureInfo.InvariantCulture);
        Log($"GenerateEmailKey executado para email normalizado: {email.Trim().ToLowerInvariant()}.");
        return key;
    }

    private static bool FixedTimeEqualsString(string actual, string expected)
    {
        // Both sides are trimmed and uppercased first, so "0000013a " matches "0000013A";
        // FixedTimeEquals returns false when the byte lengths differ.
        var a = Encoding.UTF8.GetBytes(actual.Trim().ToUpperInvariant());
        var b = Encoding.UTF8.GetBytes(expected.Trim().ToUpperInvariant());
        var isEqual = CryptographicOperations.FixedTimeEquals(a, b);
        Log($"FixedTimeEqualsString executado. Tamanho atual: {a.Length}. Tamanho esperado: {b.Length}. Resultado: {isEqual}.");
        return isEqual;
    }

    /// <summary>
    /// Turns "--user bob --email" into user=bob and email="". Keys ignore case, a repeated key
    /// keeps its last value, and tokens with no preceding flag are skipped.
    /// </summary>
    private static Dictionary<string, string> ParseArgs(string[] args)
    {
        var parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        for (var i = 0; i < args.Length; i++)
        {
            var arg = args[i];
            if (!arg.StartsWith("--", StringComparison.Ordinal))
            {
                continue;
            }

            var key = arg[2..];
            var value = string.Empty;

            // A value that itself starts with "--" cannot be passed; it becomes the next key
            // instead.
            if (i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal))
            {
                value = args[++i];
            }

            parameters[key] = value;
        }

        Log($"ParseArgs concluido. Parametros parseados: {string.Join(",", parameters.Keys)}");
        return parameters;
    }

    /// <summary>
    /// Creates the directory on every call so the write in SaveEncrypted never fails for a missing
    /// folder.
    /// </summary>
    private static string GetStoragePath()
    {
        Directory.CreateDirectory(StorageDirectory);
        var path = Path.Combine(StorageDirectory, FileName);
        Log($"GetStoragePath: {path}");
        return path;
    }

    private static string GetLogPath()
    {
        Directory.CreateDirectory(StorageDirectory);
        return Path.Combine(StorageDirectory, LogFileName);
    }

    /// <summary>
    /// Writes only messages that IsErrorLog accepts. Any failure while writing is swallowed, so
    /// logging can never change a command's result or exit code.
    /// </summary>
    private static void Log(string message)
    {
        if (!IsErrorLog(message))
        {
            return;
        }

        try
        {
            var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {message}{Environment.NewLine}";
            File.AppendAllText(GetLogPath(), line, Encoding.UTF8);
        }
        catch
        {
            // Falha de log nao deve interromper o fluxo de autenticacao.
        }
    }

    /// <summary>
    /// Filters on keywords in the lowercased text, so a message such as a PrintAndReturn line whose
    /// output is SECURITY_BREACH is logged, while success traces are dropped.
    /// </summary>
    private static bool IsErrorLog(string message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return false;
        }

        var normalized = message.ToLowerInvariant();
        return normalized.Contains("falhou", StringComparison.Ordinal)
            || normalized.Contains("excecao", StringComparison.Ordinal)
            || normalized.Contains("abortado", StringComparison.Ordinal)
            || normalized.Contains("security_breach", StringComparison.Ordinal)
            || normalized.Contains("parametros ausentes", StringComparison.Ordinal)
            || normalized.Contains("invalid_sig", StringComparison.Ordinal);
    }

    /// <summary>
    /// Serializes the entire store and replaces the file with it; there is no partial update.
    /// </summary>
    private static void SaveEncrypted(TokenStore store)
    {
        Log($"SaveEncrypted iniciado. Registros para salvar: {store.Records.Count}.");

        var json = JsonSerializer.Serialize(store);
        var bytes = Encoding.UTF8.GetBytes(json);
        var entropy = Encoding.UTF8.GetBytes("TokenAuthCli.v1");
        // LocalMachine scope lets any account on this machine decrypt the file, provided it
        // supplies the same entropy bytes.
        var encrypted = ProtectedData.Protect(bytes, entropy, DataProtectionScope.LocalMachine);

        File.WriteAllBytes(GetStoragePath(), encrypted);
        Log($"SaveEncrypted concluido. Bytes criptografados: {encrypted.Length}.");
    }

    /// <summary>
    /// Returns the store and sets loadError when the file exists but cannot be turned into usable
    /// records; callers must check the flag before trusting the result.
    /// </summary>
    private static TokenStore LoadEncrypted(out bool loadError)
    {
        loadError = false;

        var path = GetStoragePath();
        // A missing file is a normal first run: an empty store is returned with loadError left
        // false.
        if (!File.Exists(path))
        {
            Log($"LoadEncrypted: arquivo nao encontrado em {path}. Retornando store vazio.");
            return new TokenStore();
        }

        try
        {
            var encrypted = File.ReadAllBytes(path);
            // Decryption fails here when the file was written on another machine or by an account
            // whose CurrentUser keys are not available.
            if (!TryUnprotect(encrypted, out var plain, out var scopeUsed))
            {
                loadError = true;
                Log("LoadEncrypted falhou: nao foi possivel descriptografar auth.dat com LocalMachine nem CurrentUser.");
                return new TokenStore();
            }

            var json = Encoding.UTF8.GetString(plain);
            var current = JsonSerializer.Deserialize<TokenStore>(json);
            // A store that decrypts but holds no records falls through to the legacy check.
            if (current is not null && current.Records.Count > 0)
            {
                Log($"LoadEncrypted concluido (formato TokenStore). Escopo usado: {scopeUsed}. Registros: {current.Records.Count}.");
                return current;
            }

            // Handles files holding a single bare TokenRecord. The migrated store is only written
            // back when a later Register saves it.
            var legacyRecord = JsonSerializer.Deserialize<TokenRecord>(json);
            if (legacyRecord is not null && !string.IsNullOrWhiteSpace(legacyRecord.Email))
            {
                var migratedStore = new TokenStore();
                migratedStore.Records[legacyRecord.Email.Trim().ToLowerInvariant()] = legacyRecord;
                Log($"LoadEncrypted concluiu migracao de formato legado para email: {legacyRecord.Email.Trim().ToLowerInvariant()}. Escopo usado: {scopeUsed}.");
                return migratedStore;
            }

            // Reached when the JSON is neither a non-empty store nor a record with an email,
            // including a saved store whose Records map is empty.
            loadError = true;
            Log("LoadEncrypted: JSON valido, mas sem dados reconhecidos. Retornando store vazio.");
            return new TokenStore();
        }
        catch (Exception ex)
        {
            loadError = true;
            Log($"LoadEncrypted falhou: {ex}");
            return new TokenStore();
        }
    }

    /// <summary>
    /// Tries LocalMachine scope first and then CurrentUser, reporting which one succeeded; both out
    /// values are assigned on every path.
    /// </summary>
    private static bool TryUnprotect(byte[] encrypted, out byte[] plainBytes, out string scopeUsed)
    {
        // Must match the entropy bytes in SaveEncrypted exactly, or every Unprotect call fails.
        var entropy = Encoding.UTF8.GetBytes("TokenAuthCli.v1");

        try
        {
            plainBytes = ProtectedData.Unprotect(encrypted, entropy, DataProtectionScope.LocalMachine);
            scopeUsed = "LocalMachine";
            return true;
        }
        catch (Exception ex)
        {
            Log($"TryUnprotect falhou com LocalMachine: {ex.Message}");
        }

        try
        {
            plainBytes = ProtectedData.Unprotect(encrypted, entropy, DataProtectionScope.CurrentUser);
            scopeUsed = "CurrentUser";
            return true;
        }
        catch (Exception ex)
        {
            Log($"TryUnprotect falhou com CurrentUser: {ex.Message}");
        }

        plainBytes = Array.Empty<byte>();
        scopeUsed = string.Empty;
        return false;
    }

    /// <summary>
    /// Writes without a trailing newline, unlike the two WriteLine outputs in Main.
    /// </summary>
    private static int PrintAndReturn(string output, int exitCode)
    {
        Log($"PrintAndReturn: output={output}, exitCode={exitCode}.");
        Console.Write(output);
        return exitCode;
    }

    /// <summary>
    /// The unit persisted per email; the empty-string defaults keep properties absent from older
    /// JSON from reading as null.
    /// </summary>
    private sealed class TokenRecord
    {
        public string User { get; set; } = string.Empty;
        public string Email { get; set; } = string.Empty;
        public string Token { get; set; } = string.Empty;
        public string HardwareId { get; set; } = string.Empty;
        public DateTime ExpiresAt { get; set; }
    }

    /// <summary>
    /// Maps a normalized (trimmed, lowercased) email to its record; every insert in this program
    /// uses that normalized form as the key.
    /// </summary>
    private sealed class TokenStore
    {
        public Dictionary<string, TokenRecord> Records { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    }
}
