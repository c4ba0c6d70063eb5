/*
 * Derives a machine fingerprint by hashing the machine name, processor count and OS architecture
 * with SHA-256, giving 64 uppercase hex characters.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

internal static partial class Program
{
    private static string GetHardwareId()
    {
        var machineData = $"{Environment.MachineName}|{Environment.ProcessorCount}|{RuntimeInformation.OSArchitecture}";
        var hardwareId = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(machineData)));
        Log($"GetHardwareId executado. Tamanho: {hardwareId.Length}.");
        return hardwareId;
    }
}
