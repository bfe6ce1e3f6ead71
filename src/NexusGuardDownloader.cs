/*
 * Makes sure a fixed list of five files exists in the given folder and downloads only the missing
 * ones from a fixed base URL. Presence is the only test, so a file already on disk is neither
 * fetched again nor verified. Each download goes through ZipDownloader.DownloadFile with .temp and
 * .meta paths beside the target. Success is then judged only by whether the target file exists.
 * The outcome is in LastDownloadResult, which is reset to failed at the start of each run; this
 * method checks each UI argument for null before using it.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using TMPro;

public static class NexusGuardDownloader
{
    private static readonly string nexusGuardBaseUrl = "https://git.patcher.example/NexusGuard/raw/main/";

    public class DownloadResult
    {
        public bool Success { get; set; }
        public string ErrorMessage { get; set; }
    }

    public static DownloadResult LastDownloadResult { get; private set; }

    public static IEnumerator DownloadNexusGuard(string nexusGuardPath, Slider progressBar, TMP_Text fileNameText, TMP_Text progressPercentText, TMP_Text speedText, TMP_Text connectionStatusText = null)
    {
        LastDownloadResult = new DownloadResult { Success = false, ErrorMessage = null };

        if (fileNameText != null)
            fileNameText.text = "Verificando NexusGuard...";
        Debug.Log("Verificando NexusGuard...");

        var nexusGuardFiles = new List<string>
        {
            "NexusGuard.exe",
            "Newtonsoft.Json.dll",
            "Newtonsoft.Json.xml",
            "NexusGuard.exe.config",
            "NexusGuard.pdb"
        };

        var filesToDownload = new List<string>();
        foreach (string fileName in nexusGuardFiles)
        {
            string localFilePath = Path.Combine(nexusGuardPath, fileName);
            if (!File.Exists(localFilePath))
            {
                filesToDownload.Add(fileName);
            }
        }

        if (filesToDownload.Count == 0)
        {
            LastDownloadResult.Success = true;
            if (fileNameText != null)
                fileNameText.text = "NexusGuard já está atualizado.";
            if (progressPercentText != null)
                progressPercentText.text = "100%";
            if (speedText != null)
                speedText.text = "";
            if (connectionStatusText != null)
                connectionStatusText.text = "Conectado";

            Debug.Log("NexusGuard já está atualizado.");
            yield break;
        }

        int totalFiles = filesToDownload.Count;
        int processedFiles = 0;

        foreach (string fileName in filesToDownload)
        {
            string localFilePath = Path.Combine(nexusGuardPath, fileName);
            string tempFilePath = localFilePath + ".temp";
            string metaFilePath = localFilePath + ".meta";

            string directory = Path.GetDirectoryName(localFilePath);
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                Directory.CreateDirectory(directory);

            // Only the file name is escaped, since these names hold no folders; "NexusGuard.exe"
            // passes through unchanged.
            string downloadUrl = nexusGuardBaseUrl + System.Uri.EscapeDataString(fileName);
            Debug.Log("Iniciando download de " + fileName + " de " + downloadUrl + " para " + localFilePath);
            yield return ZipDownloader.DownloadFile(
                downloadUrl,
                localFilePath,
                tempFilePath,
                metaFilePath,
                fileName,
                progressBar,
                fileNameText,
                progressPercentText,
                speedText,
                connectionStatusText,
                null
            );

            // This loop reads no result from ZipDownloader, so the final file's presence decides
            // success; one missing file stops the run and the later files stay undownloaded.
            if (!File.Exists(localFilePath))
            {
                LastDownloadResult.ErrorMessage = "Falha ao baixar " + fileName;
                if (fileNameText != null)
                    fileNameText.text = LastDownloadResult.ErrorMessage;
                if (connectionStatusText != null)
                    connectionStatusText.text = "Sem conexão";
                Debug.LogError(LastDownloadResult.ErrorMessage);
                yield break;
            }

            processedFiles++;
            if (progressBar != null)
                progressBar.value = (float)processedFiles / totalFiles;
            if (progressPercentText != null)
                progressPercentText.text = $"{(processedFiles / (float)totalFiles) * 100f:F1}%";
        }

        LastDownloadResult.Success = true;
        if (fileNameText != null)
            fileNameText.text = "NexusGuard baixado com sucesso!";
        if (progressPercentText != null)
            progressPercentText.text = "100%";
        if (speedText != null)
            speedText.text = "";
        if (connectionStatusText != null)
            connectionStatusText.text = "Conectado";

        Debug.Log("NexusGuard baixado com sucesso!");
    }
}
