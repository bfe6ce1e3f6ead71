/*
 * Brings the pack files under the install folder up to date with a remote JSON manifest. It runs
 * as Unity coroutines that a MonoBehaviour yields on. DownloadChangedFiles fetches and parses the
 * manifest and asks FileUtils which groups differ locally. It then passes each changed group (main
 * file, .ucas and .utoc) through ProcessFileDownload, which builds the URL, runs DownloadFile with
 * retries and checks size and hash. Every stage reports through the shared static
 * LastUpdateResult, and the caller reads it right after each yield to decide whether to stop.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using TMPro;
using Newtonsoft.Json;

public static class ManifestManager
{
    private static readonly string manifestUrl = "https://update.patcher.example/manifest.json";
    /// <summary>
    /// Ends with a slash because ProcessFileDownload appends the escaped relative path to it with
    /// no separator.
    /// </summary>
    private static readonly string packsBaseUrl = "https://update.patcher.example/TVSR_CPlusPlus/Content/Paks/";
    /// <summary>
    /// Manifest paths starting with this prefix have it removed before the URL is built, so
    /// "TVSR_CPlusPlus/Content/Paks/a.pak" is fetched from packsBaseUrl + "a.pak".
    /// </summary>
    private static readonly string filePathPrefix = "TVSR_CPlusPlus/Content/Paks/";
    /// <summary>
    /// Root of the manifest JSON, mapped by field name with Newtonsoft.Json; the whole object,
    /// update flag included, is what gets written back to manifest.json.
    /// </summary>
    [Serializable]
    public class Manifest
    {
        public bool update;
        public List<FileEntry> files;
    }
    /// <summary>
    /// One pack group: a main file plus its ucas and utoc companions, each with a forward-slash
    /// path relative to the install folder, an expected byte length and an expected hash. ucas and
    /// utoc are dereferenced without null checks, so every entry needs both.
    /// </summary>
    [Serializable]
    public class FileEntry
    {
        public string file;
        public long size;
        public string hash;
        public UcasEntry ucas;
        public UtocEntry utoc;
    }
    [Serializable]
    public class UcasEntry
    {
        public string file;
        public long size;
        public string hash;
    }
    [Serializable]
    public class UtocEntry
    {
        public string file;
        public long size;
        public string hash;
    }

    public class UpdateResult
    {
        public bool Success { get; set; }
        public string ErrorMessage { get; set; }
    }

    /// <summary>
    /// Read it only after the coroutine has finished, since the helpers flip Success to true after
    /// each file and back to false on any failure mid-run.
    /// </summary>
    public static UpdateResult LastUpdateResult { get; private set; }

    public static IEnumerator DownloadChangedFiles(string installPath, Slider progressBar, TMP_Text fileNameText, TMP_Text progressPercentText, TMP_Text speedText)
    {
        // Starting from a failed result means every early yield break below leaves Success false
        // with no extra bookkeeping.
        LastUpdateResult = new UpdateResult { Success = false, ErrorMessage = null };

        string localManifestPath = Path.Combine(installPath, "manifest.json");

        fileNameText.text = "Verificando manifest remoto...";
        Debug.Log("Baixando manifest remoto de: " + manifestUrl);
        string remoteManifestJson;
        using (UnityWebRequest manifestRequest = UnityWebRequest.Get(manifestUrl))
        {
            // Identity encoding asks for an uncompressed body, so the text and byte counts refer
            // to the raw JSON.
            manifestRequest.SetRequestHeader("Accept-Encoding", "identity");
            yield return manifestRequest.SendWebRequest();
            if (manifestRequest.result != UnityWebRequest.Result.Success)
            {
                LastUpdateResult.ErrorMessage = string.Format("Erro ao baixar manifest remoto: {0} (Código: {1})",
                    manifestRequest.error, manifestRequest.responseCode);
                fileNameText.text = LastUpdateResult.ErrorMessage;
                Debug.LogError(LastUpdateResult.ErrorMessage);
                yield break;
            }
            remoteManifestJson = manifestRequest.downloadHandler.text;
            Debug.Log(string.Format("Manifest remoto baixado: {0} bytes", remoteManifestJson.Length));
        }

        Manifest remoteManifest;
        try
        {
            // C# forbids yield return inside a try that has a catch, so only the parse sits in the
            // try and the result is checked afterward.
            remoteManifest = JsonConvert.DeserializeObject<Manifest>(remoteManifestJson);
        }
        catch (Exception ex)
        {
            LastUpdateResult.ErrorMessage = "Erro ao deserializar manifest remoto: " + ex.Message;
            fileNameText.text = LastUpdateResult.ErrorMessage;
            Debug.LogError(LastUpdateResult.ErrorMessage);
            yield break;
        }

        // An empty file list counts as an error, not as "nothing to update", so it never marks the
        // install as current.
        if (remoteManifest == null || remoteManifest.files == null || remoteManifest.files.Count == 0)
        {
            LastUpdateResult.ErrorMessage = "Manifest remoto inválido ou vazio.";
            fileNameText.text = LastUpdateResult.ErrorMessage;
            Debug.LogError(LastUpdateResult.ErrorMessage);
            yield break;
        }

        Debug.Log(string.Format("Manifest remoto carregado com {0} arquivos.", remoteManifest.files.Count));

        Manifest localManifest = LoadLocalManifest(installPath);

        List<FileEntry> filesToDownload = new List<FileEntry>();
        long totalBytesToDownload = 0;

        // This first pass only selects groups and totals their bytes, so progress can be scaled
        // against the whole job before any transfer starts.
        foreach (FileEntry remoteFile in remoteManifest.files)
        {
            // A null path means it would land outside the install folder; the run then stops
            // before anything is downloaded.
            string localFilePath = ResolveInstallFilePath(installPath, remoteFile.file);
            string ucasPath = ResolveInstallFilePath(installPath, remoteFile.ucas.file);
            string utocPath = ResolveInstallFilePath(installPath, remoteFile.utoc.file);
            if (localFilePath == null || ucasPath == null || utocPath == null)
            {
                LastUpdateResult.ErrorMessage = "Caminho de arquivo inválido no manifest remoto: " + remoteFile.file;
                fileNameText.text = LastUpdateResult.ErrorMessage;
                Debug.LogError(LastUpdateResult.ErrorMessage);
                yield break;
            }

            // If FileUtils.NeedsDownload answers true for any of the three files, the whole group
            // is queued.
            bool needsDownload = FileUtils.NeedsDownload(localFilePath, remoteFile.hash) ||
                               FileUtils.NeedsDownload(ucasPath, remoteFile.ucas.hash) ||
                               FileUtils.NeedsDownload(utocPath, remoteFile.utoc.hash);
            Debug.Log(string.Format("Arquivo: {0}, Precisa baixar: {1}, Tamanho: {2}, Hash remoto: {3}",
                remoteFile.file, needsDownload, remoteFile.size, remoteFile.hash));
            Debug.Log(string.Format("UCAS: {0}, Tamanho: {1}, Hash remoto: {2}",
                remoteFile.ucas.file, remoteFile.ucas.size, remoteFile.ucas.hash));
            Debug.Log(string.Format("UTOC: {0}, Tamanho: {1}, Hash remoto: {2}",
                remoteFile.utoc.file, remoteFile.utoc.size, remoteFile.utoc.hash));

            if (needsDownload)
            {
                filesToDownload.Add(remoteFile);
                // Example: main 100 bytes, ucas 200, utoc 10 adds 310, even if only the utoc
                // differed, because all three are downloaded again.
                totalBytesToDownload += remoteFile.size + remoteFile.ucas.size + remoteFile.utoc.size;
            }
        }

        // With nothing changed the remote manifest is still saved, so the local copy matches it.
        if (filesToDownload.Count == 0)
        {
            fileNameText.text = "Todos os arquivos estão atualizados.";
            progressPercentText.text = "100%";
            yield return SaveLocalManifest(remoteManifest, installPath);
            LastUpdateResult.Success = true;
            yield break;
        }

        Debug.Log(string.Format("Baixando {0} grupos de arquivos ({1} bytes totais).", filesToDownload.Count, totalBytesToDownload));

        // downloadedBytes counts only finished files and is passed to each download as an offset,
        // so the bar keeps rising across files instead of restarting at zero.
        long downloadedBytes = 0;
        int processedFiles = 0;

        foreach (FileEntry fileEntry in filesToDownload)
        {
            // Files go in the fixed order main, ucas, utoc. Success is checked after each one
            // because the helper reports only through it, and a failure ends the run without
            // saving the manifest.
            yield return ProcessFileDownload(fileEntry.file, fileEntry.size, fileEntry.hash, installPath,
                progressBar, fileNameText, progressPercentText, speedText, downloadedBytes, totalBytesToDownload);
            if (!LastUpdateResult.Success)
                yield break;
            downloadedBytes += fileEntry.size;

            yield return ProcessFileDownload(fileEntry.ucas.file, fileEntry.ucas.size, fileEntry.ucas.hash, installPath,
                progressBar, fileNameText, progressPercentText, speedText, downloadedBytes, totalBytesToDownload);
            if (!LastUpdateResult.Success)
                yield break;
            downloadedBytes += fileEntry.ucas.size;

            yield return ProcessFileDownload(fileEntry.utoc.file, fileEntry.utoc.size, fileEntry.utoc.hash, installPath,
                progressBar, fileNameText, progressPercentText, speedText, downloadedBytes, totalBytesToDownload);
            if (!LastUpdateResult.Success)
                yield break;
            downloadedBytes += fileEntry.utoc.size;

            processedFiles++;
            // With two groups of 310 bytes each (total 620), the bar reads 310 / 620 = 0.5 after
            // the first group.
            progressBar.value = (float)downloadedBytes / totalBytesToDownload;
        }

        yield return SaveLocalManifest(remoteManifest, installPath);
        LastUpdateResult.Success = true;
        fileNameText.text = "Arquivos atualizados com sucesso!";
        progressPercentText.text = "100%";
        if (speedText != null) speedText.text = "";
    }

    /// <summary>
    /// Resolves the target path, creates missing folders, builds the URL and runs DownloadFile. It
    /// then requires the file to exist, its length to equal expectedSize and FileUtils.ComputeMD5
    /// to match expectedHash. Any failure sets Success false with a message; only a full pass sets
    /// it true.
    /// </summary>
    private static IEnumerator ProcessFileDownload(string filePath, long expectedSize, string expectedHash, string installPath,
        Slider progressBar, TMP_Text fileNameText, TMP_Text progressPercentText, TMP_Text speedText, long currentDownloadedBytes, long totalBytesToDownload)
    {
        string localFilePath = ResolveInstallFilePath(installPath, filePath);
        if (localFilePath == null)
        {
            LastUpdateResult.ErrorMessage = "Caminho de arquivo inválido no manifest remoto: " + filePath;
            fileNameText.text = LastUpdateResult.ErrorMessage;
            Debug.LogError(LastUpdateResult.ErrorMessage);
            LastUpdateResult.Success = false;
            yield break;
        }
        // Creates the target folder so it exists before DownloadFile writes to localFilePath.
        string directory = Path.GetDirectoryName(localFilePath);
        if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
        {
            Directory.CreateDirectory(directory);
            Debug.Log("Diretório criado: " + directory);
        }
        // Remove o prefixo do caminho (ex: TVSR_CPlusPlus/Content/Paks/)
        string relativePath = filePath.StartsWith(filePathPrefix)
            ? filePath.Substring(filePathPrefix.Length)
            : filePath;
        // Codifica o caminho relativo para URL
        string downloadUrl = packsBaseUrl + Uri.EscapeDataString(relativePath).Replace("%2F", "/");
        // The URL above escapes the relative path but turns %2F back into slashes, so folders stay
        // path segments: "sub dir/a b.pak" becomes "sub%20dir/a%20b.pak".
        Debug.Log("Baixando arquivo de: " + downloadUrl + " para " + localFilePath);
        yield return DownloadFile(downloadUrl, localFilePath, filePath, progressBar, fileNameText, progressPercentText, speedText, currentDownloadedBytes, totalBytesToDownload);
        // A failed transfer skips verification and keeps the message DownloadFile set.
        if (!LastUpdateResult.Success)
            yield break;

        // Verificação pós-download
        if (!File.Exists(localFilePath))
        {
            LastUpdateResult.ErrorMessage = "Erro: Arquivo " + filePath + " não foi salvo em " + localFilePath;
            fileNameText.text = LastUpdateResult.ErrorMessage;
            Debug.LogError(LastUpdateResult.ErrorMessage);
            LastUpdateResult.Success = false;
            yield break;
        }

        FileInfo fileInfo = new FileInfo(localFilePath);
        Debug.Log(string.Format("Tamanho baixado para {0}: {1} bytes (esperado: {2})",
            filePath, fileInfo.Length, expectedSize));
        if (fileInfo.Length != expectedSize)
        {
            LastUpdateResult.ErrorMessage = string.Format("Erro: Tamanho inválido para {0}. Esperado: {1}, Obtido: {2}",
                filePath, expectedSize, fileInfo.Length);
            fileNameText.text = LastUpdateResult.ErrorMessage;
            Debug.LogError(LastUpdateResult.ErrorMessage);
            LastUpdateResult.Success = false;
            yield break;
        }

        string computedHash = FileUtils.ComputeMD5(localFilePath);
        if (string.IsNullOrEmpty(computedHash))
        {
            LastUpdateResult.ErrorMessage = "Erro: Falha ao calcular hash para " + filePath;
            fileNameText.text = LastUpdateResult.ErrorMessage;
            Debug.LogError(LastUpdateResult.ErrorMessage);
            LastUpdateResult.Success = false;
            yield break;
        }
        // Letter case is ignored, so hashes that differ only in case still match.
        if (!computedHash.Equals(expectedHash, System.StringComparison.OrdinalIgnoreCase))
        {
            LastUpdateResult.ErrorMessage = "Erro: Hash inválido para " + filePath + ". Esperado: " + expectedHash + ", Obtido: " + computedHash;
            fileNameText.text = LastUpdateResult.ErrorMessage;
            Debug.LogError(LastUpdateResult.ErrorMessage);
            LastUpdateResult.Success = false;
            yield break;
        }
        Debug.Log("Hash verificado OK para " + filePath + ": " + computedHash);
        LastUpdateResult.Success = true;
    }

    /// <summary>
    /// Streams url straight to outputPath in up to three attempts, refreshing the progress widgets
    /// every frame while a request runs. A failed attempt waits two seconds and starts over. After
    /// the last failure it sets ErrorMessage and Success false.
    /// </summary>
    private static IEnumerator DownloadFile(string url, string outputPath, string fileName, Slider progressBar, TMP_Text fileNameText, TMP_Text progressPercentText, TMP_Text speedText, long currentDownloadedBytes, long totalBytesToDownload)
{
    int maxRetries = 3;
    int retryCount = 0;
    while (retryCount < maxRetries)
    {
        using (UnityWebRequest request = UnityWebRequest.Get(url))
        {
            request.SetRequestHeader("Accept-Encoding", "identity");
            // Each attempt makes a new handler that writes the body to disk as it arrives, not to
            // memory.
            request.downloadHandler = new DownloadHandlerFile(outputPath);
            // A timeout of 0 turns off Unity's request timeout, so a large pack is not cut off for
            // taking long.
            request.timeout = 0;
            var operation = request.SendWebRequest();
            float lastBytes = 0f;
            float lastTime = Time.time;

            while (!operation.isDone)
            {
                // Example: total 620, with 310 already done and 155 received for this file, gives
                // (310 + 155) / 620 = 0.75, shown as "75.0%".
                float downloadProgress = (float)(currentDownloadedBytes + request.downloadedBytes) / totalBytesToDownload;
                progressBar.value = downloadProgress;
                fileNameText.text = "Baixando " + Path.GetFileName(fileName);
                progressPercentText.text = string.Format("{0:F1}%", downloadProgress * 100f);

                float currentBytes = request.downloadedBytes;
                float bytesSinceLast = currentBytes - lastBytes;
                float timeSinceLast = Time.time - lastTime;
                // Speed is recomputed only after more than 0.2 s so the label does not flicker
                // each frame; 1,048,576 bytes over 0.5 s is 2,097,152 B/s, shown as "2.00 MB/s".
                if (timeSinceLast > 0.2f)
                {
                    float speed = bytesSinceLast / timeSinceLast;
                    if (speedText != null)
                        speedText.text = string.Format("{0:F2} MB/s", speed / (1024 * 1024));
                    lastBytes = currentBytes;
                    lastTime = Time.time;
                }
                yield return null;
            }

            Debug.Log(string.Format("Download concluído para {0}. Status: {1}, Bytes: {2}, Código: {3}",
                fileName, request.result, request.downloadedBytes, request.responseCode));

            if (request.result == UnityWebRequest.Result.Success)
            {
                LastUpdateResult.Success = true;
                yield break;
            }
            else
            {
                fileNameText.text = string.Format("Erro ao baixar {0}: {1} (Código: {2}). Tentativa {3} de {4}", Path.GetFileName(fileName), request.error, request.responseCode, retryCount + 1, maxRetries);
                Debug.LogError(string.Format("Erro ao baixar {0}: {1} (Código: {2}, URL: {3})", fileName, request.error, request.responseCode, url));
                retryCount++;
                // retryCount rises before the wait, so the loop allows maxRetries attempts in
                // total and the third failure falls through to the code below.
                yield return new WaitForSeconds(2);
            }
        }
    }

    LastUpdateResult.ErrorMessage = string.Format("Falha ao baixar {0} após {1} tentativas.", fileName, maxRetries);
    fileNameText.text = LastUpdateResult.ErrorMessage;
    Debug.LogError(LastUpdateResult.ErrorMessage);
    LastUpdateResult.Success = false;
}

    /// <summary>
    /// Maps a forward-slash manifest path onto the install folder and returns null when the
    /// normalized result lies outside it; an empty installPath means the current directory. With
    /// base C:\Game, "Paks/a.pak" gives C:\Game\Paks\a.pak, but "../a.pak" becomes C:\a.pak and
    /// yields null. Requiring the trailing separator also rejects siblings such as C:\GameOld.
    /// </summary>
    private static string ResolveInstallFilePath(string installPath, string filePath)
    {
        string basePath = string.IsNullOrEmpty(installPath) ? Directory.GetCurrentDirectory() : Path.GetFullPath(installPath);
        string fullPath = Path.GetFullPath(Path.Combine(basePath, filePath.Replace("/", Path.DirectorySeparatorChar.ToString())));
        string basePrefix = basePath.EndsWith(Path.DirectorySeparatorChar.ToString()) ? basePath : basePath + Path.DirectorySeparatorChar;
        return fullPath.StartsWith(basePrefix, StringComparison.OrdinalIgnoreCase) ? fullPath : null;
    }

    /// <summary>
    /// A missing or unparsable manifest.json yields an empty manifest with update true instead of
    /// null; parse errors are only logged.
    /// </summary>
    private static Manifest LoadLocalManifest(string installPath)
    {
        string localManifestPath = Path.Combine(installPath, "manifest.json");
        if (File.Exists(localManifestPath))
        {
            try
            {
                string json = File.ReadAllText(localManifestPath);
                return JsonConvert.DeserializeObject<Manifest>(json);
            }
            catch (Exception ex)
            {
                Debug.LogError("Erro ao carregar manifest local: " + ex.Message);
            }
        }
        return new Manifest { update = true, files = new List<FileEntry>() };
    }

    /// <summary>
    /// Writes indented JSON over manifest.json synchronously but is a coroutine that callers yield
    /// on; write errors are logged and do not reach LastUpdateResult.
    /// </summary>
    private static IEnumerator SaveLocalManifest(Manifest manifest, string installPath)
    {
        try
        {
            string localManifestPath = Path.Combine(installPath, "manifest.json");
            string json = JsonConvert.SerializeObject(manifest, Formatting.Indented);
            File.WriteAllText(localManifestPath, json);
            Debug.Log("Manifest local salvo em: " + localManifestPath);
        }
        catch (Exception ex)
        {
            Debug.LogError("Erro ao salvar manifest local: " + ex.Message);
            yield break;
        }
        yield return null;
    }
}
