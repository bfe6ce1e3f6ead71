using System;
using System.IO;
using System.Security.Cryptography;

public static class FileUtils
{
    // Precisa baixar quando o arquivo não existe ou o MD5 difere do esperado
    public static bool NeedsDownload(string localPath, string expectedHash)
    {
        if (!File.Exists(localPath))
            return true;

        string localHash = ComputeMD5(localPath);
        return localHash == null || !localHash.Equals(expectedHash, StringComparison.OrdinalIgnoreCase);
    }

    // MD5 do arquivo em hexadecimal, ou null se não puder ser lido
    public static string ComputeMD5(string path)
    {
        try
        {
            using (MD5 md5 = MD5.Create())
            using (FileStream stream = File.OpenRead(path))
            {
                return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
            }
        }
        catch (Exception ex)
        {
            UnityEngine.Debug.LogWarning("Erro ao calcular MD5 de " + path + ": " + ex.Message);
            return null;
        }
    }
}
