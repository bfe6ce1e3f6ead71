/*
 * Downloads a file over HTTP with resumable Range requests and reports progress to optional UI
 * widgets. For patches, it also validates a zip and unpacks it into an install folder.
 * DownloadAndExtractZip clears leftovers, calls DownloadFileRobust, checks the archive with
 * IsZipValid, runs ExtractZipSafe and deletes the downloaded files. DownloadFileRobust caches the
 * total size in a side file and appends to a temp file; after each interrupted request it waits in
 * WaitForConnection and resumes from the temp file's length. The outcome of the latest patch
 * attempt is kept in LastExtractionResult.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Networking;
using System.Collections;
using System.IO;
using System.IO.Compression;

public static class ZipDownloader
{

    /// <summary>
    /// Passes every argument through unchanged, so a caller that keeps tempPath and metadataPath
    /// between runs resumes from the bytes already on disk.
    /// </summary>
    public static IEnumerator DownloadFile(string url, string outputPath, string tempPath, string metadataPath, string fileName, Slider progressBar, TMP_Text fileNameText, TMP_Text progressPercentText, TMP_Text speedText, TMP_Text connectionStatusText, System.Action<long> onBytesDownloaded = null)
    {
        return DownloadFileRobust(url, outputPath, tempPath, metadataPath, fileName, progressBar, fileNameText, progressPercentText, speedText, connectionStatusText, onBytesDownloaded);
    }

    public static IEnumerator DownloadAndExtractZip(
        string installPath, Slider progressBar, TMP_Text fileNameText,
        TMP_Text progressPercentText, TMP_Text speedText, string zipUrl, TMP_Text connectionStatusText = null)
    {
        // Replaced on every call, so callers read only this attempt's outcome once the coroutine
        // finishes.
        LastExtractionResult = new ExtractionResult();

        if (!Directory.Exists(installPath))
            Directory.CreateDirectory(installPath);

        // An existing manifest.json counts as a finished install and skips the download entirely.
        if (File.Exists(Path.Combine(installPath, "manifest.json")))
        {
            LastExtractionResult.Success = true;
            SetText(fileNameText, "Jogo já instalado.");
            yield break;
        }

        string zipPath = Path.Combine(installPath, "patch.zip");
        string tempPath = zipPath + ".temp";
        string sizePath = zipPath + ".size";

        // Clearing the temp and size files means this flow starts a fresh download instead of
        // resuming an earlier run.
        SafeDelete(tempPath);
        SafeDelete(zipPath);
        SafeDelete(sizePath);

        yield return DownloadFileRobust(zipUrl, zipPath, tempPath, sizePath, "patch.zip", progressBar, fileNameText, progressPercentText, speedText, connectionStatusText);

        // DownloadFileRobust moves the temp file to zipPath only after receiving every byte, so a
        // missing zip means it stopped early.
        if (!File.Exists(zipPath))
        {
            LastExtractionResult.ErrorMessage = "Falha ao baixar o patch completo.";
            SetText(fileNameText, LastExtractionResult.ErrorMessage);
            yield break;
        }

        if (!IsZipValid(zipPath))
        {
            LastExtractionResult.ErrorMessage = "Arquivo ZIP corrompido.";
            SetText(fileNameText, "ZIP corrompido. Reinicie o launcher.");
            SafeDelete(zipPath);
            SafeDelete(tempPath);
            yield break;
        }

        yield return ExtractZipSafe(zipPath, installPath, progressBar, fileNameText, progressPercentText);

        SafeDelete(zipPath);
        SafeDelete(tempPath);
        SafeDelete(sizePath);

        LastExtractionResult.Success = true;
        SetText(fileNameText, "Patch instalado com sucesso!");
        if (progressPercentText) progressPercentText.text = "100%";
        SetText(speedText, "");
    }

    private static IEnumerator DownloadFileRobust(string url, string finalPath, string tempPath, string sizePath, string displayName, Slider progressBar, TMP_Text fileNameText, TMP_Text progressPercentText, TMP_Text speedText, TMP_Text connectionStatusText, System.Action<long> onBytesDownloaded = null)
    {
        long totalSize = 0;
        // A size cached by an earlier attempt skips the HEAD request. An unreadable value leaves
        // totalSize at 0, which falls through to asking the server.
        if (File.Exists(sizePath))
        {
            long.TryParse(File.ReadAllText(sizePath), out totalSize);
        }

        if (totalSize == 0)
        {
            yield return GetFileSize(url, (size) => totalSize = size);
            if (totalSize <= 0)
            {
                SetText(fileNameText, "Erro: Servidor não informa tamanho");
                yield break;
            }
            File.WriteAllText(sizePath, totalSize.ToString()); 
        }

        // Resumes from however many bytes the temp file already holds, and the request below asks
        // for the range starting there.
        long downloaded = File.Exists(tempPath) ? new FileInfo(tempPath).Length : 0;

        while (downloaded < totalSize)
        {
            SetText(fileNameText, $"Baixando {displayName} ({ToMB(downloaded)}/{ToMB(totalSize)})");
            SetText(connectionStatusText, "Conectado");

            using (UnityWebRequest www = new UnityWebRequest(url))
            {
                www.method = UnityWebRequest.kHttpVerbGET;
                www.timeout = 0;
                www.SetRequestHeader("Range", $"bytes={downloaded}-");

                var dh = new DownloadHandlerFile(tempPath, append: true);
                // Keeps partly written bytes on disk after an abort so the next loop pass can
                // resume from them.
                dh.removeFileOnAbort = false;
                www.downloadHandler = dh;

                var op = www.SendWebRequest();
                float lastTime = Time.time;
                long lastBytes = downloaded;

                while (!op.isDone && www.result == UnityWebRequest.Result.InProgress)
                {
                    // Worked example: with 10 MB already on disk, 5 MB received in this request
                    // and a 40 MB total, current is 15 MB and the text shows 37.5%.
                    long current = downloaded + www.downloadedBytes;
                    float progress = (float)current / totalSize;

                    if (progressBar) progressBar.value = progress;
                    if (progressPercentText) progressPercentText.text = $"{progress * 100:F1}%";
                    onBytesDownloaded?.Invoke(current);

                    // Speed is sampled only after more than half a second, from the bytes gained
                    // since the last sample; 1,048,576 bytes in 0.5 s gives 2.00 MB/s.
                    if (Time.time - lastTime > 0.5f)
                    {
                        float speed = (current - lastBytes) / (Time.time - lastTime) / 1024f / 1024f;
                        if (speedText) speedText.text = $"{speed:F2} MB/s";

                        lastBytes = current;
                        lastTime = Time.time;
                    }
                    yield return null;
                }

                // An HTTP error status ends the download without moving the temp file, so the
                // caller finds no final file.
                if (www.result == UnityWebRequest.Result.ProtocolError)
                {
                    SetText(fileNameText, $"Erro ao baixar {displayName}: {www.error}");
                    SafeDelete(sizePath); // a próxima tentativa pergunta o tamanho de novo
                    yield break;
                }

                if (www.responseCode == 200 && downloaded > 0)
                    File.WriteAllText(tempPath, ""); // o servidor ignorou o Range e mandou o arquivo inteiro: recomeça do zero
                downloaded = new FileInfo(tempPath).Length;

                // A short file means the transfer dropped; once connectivity returns, the outer
                // loop sends a new Range request from the new length.
                if (downloaded < totalSize)
                {
                    SetText(connectionStatusText, "Conexão perdida. Aguardando...");
                    SetText(speedText, "0 MB/s");
                    yield return WaitForConnection();
                }
            }
        }

        if (File.Exists(finalPath)) File.Delete(finalPath);
        File.Move(tempPath, finalPath);

        if (progressBar) progressBar.value = 1f;
        if (progressPercentText) progressPercentText.text = "100%";
        SetText(fileNameText, displayName + " concluído!");
    }

    private static IEnumerator GetFileSize(string url, System.Action<long> callback)
    {
        using (UnityWebRequest www = UnityWebRequest.Head(url))
        {
            www.timeout = 30;
            yield return www.SendWebRequest();

            // Reports 0 when the request fails or Content-Length is missing or not a number, and
            // DownloadFileRobust treats 0 or less as an error.
            if (www.result == UnityWebRequest.Result.Success)
            {
                if (long.TryParse(www.GetResponseHeader("Content-Length"), out long size))
                    callback(size);
                else
                    callback(0);
            }
            else
            {
                callback(0);
            }
        }
    }

    private static IEnumerator WaitForConnection()
    {
        // Polls a public connectivity-check endpoint until one request succeeds, using an 8 second
        // timeout and a 5 second pause between failures, with no attempt limit.
        while (true)
        {
            using (UnityWebRequest www = UnityWebRequest.Get("https://clients3.google.com/generate_204"))
            {
                www.timeout = 8;
                yield return www.SendWebRequest();
                if (www.result == UnityWebRequest.Result.Success) break;
                yield return new WaitForSeconds(5);
            }
        }
    }

    private static bool IsZipValid(string path)
    {
        // An archive that cannot be opened or has no entries is rejected, and any exception counts
        // as invalid.
        try { using (var z = ZipFile.OpenRead(path)) { return z.Entries.Count > 0; } }
        catch { return false; }
    }

    private static IEnumerator ExtractZipSafe(string zipPath, string target, Slider progressBar, TMP_Text fileNameText, TMP_Text progressPercentText)
    {
        yield return null;

        string root = Path.GetFullPath(string.IsNullOrEmpty(target) ? "." : target);
        // The trailing separator makes the prefix check below reject sibling folders whose names
        // merely begin with the install folder's name.
        if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
            root += Path.DirectorySeparatorChar;

        using (var archive = ZipFile.OpenRead(zipPath))
        {
            int total = archive.Entries.Count;
            int current = 0;

            foreach (var entry in archive.Entries)
            {
                string dest = Path.GetFullPath(Path.Combine(root, entry.FullName.Replace('/', Path.DirectorySeparatorChar)));
                // Entries with an empty Name are directory entries and are skipped, as are entries
                // whose resolved path lands outside root. Both still count toward progress.
                if (!string.IsNullOrEmpty(entry.Name) && dest.StartsWith(root, System.StringComparison.Ordinal))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(dest));
                    entry.ExtractToFile(dest, true);
                }
                current++;

                // The UI is refreshed and a frame yielded only every 15 entries. With 100 entries
                // the last update shows 90.0%, and the caller sets 100% afterwards.
                if (current % 15 == 0)
                {
                    float p = (float)current / total;
                    if (progressBar) progressBar.value = p;
                    if (progressPercentText) progressPercentText.text = $"{p * 100:F1}%";
                    if (fileNameText) fileNameText.text = $"Extraindo: {entry.Name}";
                    yield return null;
                }
            }
        }
    }

    /// <summary>
    /// Converts bytes to megabytes with one decimal, e.g. 1,572,864 becomes "1.5 MB".
    /// </summary>
    private static string ToMB(long b) => $"{b / 1024f / 1024f:F1} MB";
    private static void SetText(TMP_Text t, string m) { if (t) t.text = m; }
    /// <summary>
    /// Swallows any deletion error so cleanup never interrupts a download or install flow.
    /// </summary>
    private static void SafeDelete(string p) { try { if (File.Exists(p)) File.Delete(p); } catch { } }

    public static ExtractionResult LastExtractionResult { get; private set; } = new ExtractionResult();

    public class ExtractionResult
    {
        public bool Success { get; set; }
        public string ErrorMessage { get; set; }
    }
}
