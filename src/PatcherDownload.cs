/*
 * Drives the launcher on a Unity scene object. Once authorization is confirmed, it gets the
 * NexusGuard files, then the full patch archive when needed, then the changed manifest files, then
 * the patch archive. After that it starts NexusGuard, locates an executable and launches the game.
 * The running step's name goes to patcher_state.json so a later run resumes from it, and it is
 * cleared after each step succeeds. A background loop polls connectivity and restarts the flow
 * once the connection is back after a download step failed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using TMPro;

public class PatcherDownload : MonoBehaviour
{
    [Header("UI Elements")]
    public UnityEngine.UI.Slider progressBar;
    public TMP_Text fileNameText;
    public TMP_Text progressPercentText;
    public TMP_Text speedText;
    public TMP_Text connectionStatusText;
    public UnityEngine.UI.Button playButton;

    [Header("Authorization")]
    public AuthorizationManager authManager;

    [Header("Paths")]
    private string installPath;
    private string localManifestPath;
    private string nexusGuardPath;
    private string exePath;
    private string currentStep = "";

    // Variáveis para monitorar atualização
    private bool isDownloading = false;
    private Coroutine currentDownloadCoroutine;
    private string stateFilePath;
    private bool wasInterrupted = false;

    /// <summary>
    /// The flow starts now if authManager already reports authorization, or later from its
    /// OnAuthorized event. With no authManager, the method returns before the connection monitor is
    /// started.
    /// </summary>
    private void Start()
    {
        // Desativa o botão Play inicialmente
        playButton.interactable = false;

        // Inicializa os caminhos e verifica/cria diretórios
        InitializePathsAndDirectories();

        if (authManager == null)
        {
            Debug.LogError("AuthManager não está atribuído!");
            return;
        }

        connectionStatusText.text = "Iniciando...";
        authManager.OnAuthorized += StartPatchingIfAuthorized;

        if (authManager.IsAlreadyAuthorized())
        {
            StartCoroutine(RunPatchingProcess());
        }

        StartCoroutine(MonitorConnection());
    }

    /// <summary>
    /// Every path derives from AppPaths.InstallPath; a failure to create a folder is only logged.
    /// </summary>
    private void InitializePathsAndDirectories()
    {
        installPath = AppPaths.InstallPath;
        localManifestPath = Path.Combine(installPath, "manifest.json");
        nexusGuardPath = Path.Combine(installPath, "NexusGuard");
        stateFilePath = Path.Combine(installPath, "patcher_state.json");

        try
        {
            if (!Directory.Exists(installPath))
                Directory.CreateDirectory(installPath);
            if (!Directory.Exists(nexusGuardPath))
                Directory.CreateDirectory(nexusGuardPath);
        }
        catch (Exception ex)
        {
            Debug.LogError("Erro ao criar diretórios: " + ex.Message);
        }
    }

    /// <summary>
    /// The state file holds only the step name as plain text ("nexusguard", "zip" or "manifest"); a
    /// missing file reads as empty, which means start from the beginning.
    /// </summary>
    private void SaveState(string step)
    {
        File.WriteAllText(stateFilePath, step);
    }

    private string LoadState()
    {
        if (File.Exists(stateFilePath))
            return File.ReadAllText(stateFilePath);
        return "";
    }

    private void ClearState()
    {
        if (File.Exists(stateFilePath))
            File.Delete(stateFilePath);
    }

    private void StartPatchingIfAuthorized()
    {
        StartCoroutine(RunPatchingProcess());
    }

    /// <summary>
    /// Each step runs only when lastStep is empty or names that step, and a success resets lastStep
    /// to empty so every following step runs too. Example: a saved "manifest" skips NexusGuard and
    /// the first archive step, runs the manifest step and then the archive step. A failed download
    /// step sets wasInterrupted and leaves its state saved for the next attempt.
    /// </summary>
    private IEnumerator RunPatchingProcess()
    {
        if (authManager.loadingPanel != null)
            authManager.loadingPanel.SetActive(true);

        string lastStep = LoadState();
        bool localManifestExists = File.Exists(localManifestPath);
        bool hasGameExe = false;
        try
        {
            // Procura qualquer executável na pasta (pode ser x64/TVSR-Win64-ShippingNoSteam.exe ou outro nome)
            string[] exes = Directory.GetFiles(installPath, "*.exe", SearchOption.AllDirectories);
            // The search also covers the NexusGuard subfolder, so NexusGuard.exe alone makes this
            // true.
            hasGameExe = exes != null && exes.Length > 0;
        }
        catch (Exception ex)
        {
            Debug.LogWarning("Erro ao procurar executáveis em " + installPath + ": " + ex.Message);
            hasGameExe = false;
        }

        // The archive is installed before the manifest step when manifest.json or every executable
        // is missing.
        bool forceFullZip = (!localManifestExists || !hasGameExe);

        // Passo 1: Baixa o NexusGuard se necessário
        if (string.IsNullOrEmpty(lastStep) || lastStep == "nexusguard")
        {
            currentStep = "nexusguard";
            SaveState(currentStep);
            fileNameText.text = "Baixando NexusGuard...";
            currentDownloadCoroutine = StartCoroutine(NexusGuardDownloader.DownloadNexusGuard(
                nexusGuardPath, progressBar, fileNameText, progressPercentText, speedText, connectionStatusText));
            // Yielding on the started Coroutine waits for the helper to finish before its static
            // result is read.
            yield return currentDownloadCoroutine;

            if (!NexusGuardDownloader.LastDownloadResult.Success)
            {
                fileNameText.text = "Erro: " + NexusGuardDownloader.LastDownloadResult.ErrorMessage;
                wasInterrupted = true;
                yield break;
            }
            ClearState();
            lastStep = ""; // os passos seguintes também rodam ao retomar
        }

        // Instala o patch completo na primeira instalação (ou caso o executável não exista / manifest ausente)
        if (forceFullZip && (string.IsNullOrEmpty(lastStep) || lastStep == "zip"))
        {
            currentStep = "zip";
            SaveState(currentStep);
            fileNameText.text = "Instalação inicial: baixando patch completo...";
            progressBar.value = 0f;
            const string fullPatchUrl = "https://update.patcher.example/fullpatch/patch.zip";
            currentDownloadCoroutine = StartCoroutine(ZipDownloader.DownloadAndExtractZip(
                installPath, progressBar, fileNameText, progressPercentText, speedText, fullPatchUrl, connectionStatusText));
            yield return currentDownloadCoroutine;

            if (!ZipDownloader.LastExtractionResult.Success)
            {
                fileNameText.text = "Erro: " + ZipDownloader.LastExtractionResult.ErrorMessage;
                wasInterrupted = true;
                yield break;
            }
            ClearState();
            lastStep = "";
        }

        // Passo 2: Baixa os arquivos do jogo se necessário
        if (string.IsNullOrEmpty(lastStep) || lastStep == "manifest")
        {
            currentStep = "manifest";
            SaveState(currentStep);
            fileNameText.text = "Verificando atualizações...";
            currentDownloadCoroutine = StartCoroutine(ManifestManager.DownloadChangedFiles(
                installPath, progressBar, fileNameText, progressPercentText, speedText));
            yield return currentDownloadCoroutine;

            if (!ManifestManager.LastUpdateResult.Success)
            {
                fileNameText.text = "Erro: " + ManifestManager.LastUpdateResult.ErrorMessage;
                wasInterrupted = true;
                yield break;
            }
            ClearState();
            lastStep = "";
        }

        // Passo 3: Baixa o ZIP de conteúdo se necessário
        if (string.IsNullOrEmpty(lastStep) || lastStep == "zip")
        {
            currentStep = "zip";
            SaveState(currentStep);
            fileNameText.text = "Baixando patch completo...";
            progressBar.value = 0f;
            const string fullPatchUrl = "https://update.patcher.example/fullpatch/patch.zip";
            currentDownloadCoroutine = StartCoroutine(ZipDownloader.DownloadAndExtractZip(
                installPath, progressBar, fileNameText, progressPercentText, speedText, fullPatchUrl, connectionStatusText));
            yield return currentDownloadCoroutine;

            if (!ZipDownloader.LastExtractionResult.Success)
            {
                fileNameText.text = "Erro: " + ZipDownloader.LastExtractionResult.ErrorMessage;
                wasInterrupted = true;
                yield break;
            }
            ClearState();
        }

        // Executa o NexusGuard
        fileNameText.text = "Iniciando NexusGuard...";
        // If NexusGuard cannot be started, the flow stops without setting wasInterrupted, so the
        // monitor does not restart it.
        if (!GameExecutor.ExecuteNexusGuard(nexusGuardPath, fileNameText))
        {
            yield break;
        }

        // Busca o executável recursivamente
        fileNameText.text = "Procurando executável...";
        GameExecutor.FindExecutableResult findResult = null;
        // The result is only available through the callback, so it is read after yielding on
        // FindAndSetExecutable.
        yield return GameExecutor.FindAndSetExecutable(installPath, fileNameText, playButton, r => { findResult = r; });
        if (!findResult.Success)
        {
            fileNameText.text = findResult.ErrorMessage;
            yield break;
        }
        exePath = findResult.ExePath;

        // Clearing again means a completed run leaves no step to resume.
        ClearState();

        if (authManager.loadingPanel != null)
            authManager.loadingPanel.SetActive(false);

        ExecuteGame();
    }

    /// <summary>
    /// exePath is set only after FindAndSetExecutable succeeds in RunPatchingProcess; before that
    /// it is null.
    /// </summary>
    public void ExecuteGame()
    {
        Debug.Log("Executando jogo: " + exePath);
        GameExecutor.ExecuteGame(exePath, fileNameText);
    }

    /// <summary>
    /// Waits two seconds, then polls every five seconds for the object's lifetime. A restart needs
    /// a successful check, an earlier download failure and isDownloading false. wasInterrupted is
    /// cleared first, so one reconnect starts one run.
    /// </summary>
    private IEnumerator MonitorConnection()
    {
        yield return new WaitForSeconds(2);

        while (true)
        {
            bool connected = false;
            yield return CheckInternetConnection(c => connected = c);

            if (!connected && connectionStatusText != null)
                connectionStatusText.text = "Sem conexão";
            if (connected && connectionStatusText != null)
                connectionStatusText.text = "Conectado";

            if (connected && wasInterrupted && !isDownloading)
            {
                Debug.Log("Conexão restaurada. Retomando processo...");
                wasInterrupted = false;
                StartCoroutine(RunPatchingProcess());
            }

            yield return new WaitForSeconds(5);
        }
    }

    /// <summary>
    /// Reports true only when a GET to the status-204 check endpoint completes successfully within
    /// five seconds.
    /// </summary>
    private IEnumerator CheckInternetConnection(Action<bool> callback)
    {
        using (UnityWebRequest request = UnityWebRequest.Get("https://clients3.google.com/generate_204"))
        {
            request.timeout = 5;
            yield return request.SendWebRequest();
            callback(request.result == UnityWebRequest.Result.Success);
        }
    }
}
