/*
 * Starts the outside programs, NexusGuard.exe and the game, and finds the game's executable in the
 * install folder. Every method reports through the given text object, and turns a missing file or
 * a start failure into a message and a log line instead of throwing. FindAndSetExecutable is
 * written as a coroutine but does all its work before its only yield: it hands the result to the
 * callback and enables the play button on success.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine.UI;

public static class GameExecutor
{
    public class FindExecutableResult
    {
        public bool Success { get; set; }
        public string ExePath { get; set; }
        public string ErrorMessage { get; set; }
    }

    public static bool ExecuteNexusGuard(string nexusGuardPath, TMP_Text fileNameText)
    {
        string nexusGuardExe = Path.Combine(nexusGuardPath, "NexusGuard.exe");
        if (!File.Exists(nexusGuardExe))
        {
            fileNameText.text = "Erro: NexusGuard.exe não encontrado em " + nexusGuardPath;
            UnityEngine.Debug.LogError(fileNameText.text);
            return false;
        }

        try
        {
            // With UseShellExecute false the executable is started directly. The working directory
            // is its own folder, so files it opens by relative path resolve there.
            Process.Start(new ProcessStartInfo(nexusGuardExe) { WorkingDirectory = nexusGuardPath, UseShellExecute = false });
            fileNameText.text = "NexusGuard iniciado.";
            return true;
        }
        catch (Exception ex)
        {
            fileNameText.text = "Erro ao iniciar o NexusGuard: " + ex.Message;
            UnityEngine.Debug.LogError(fileNameText.text);
            return false;
        }
    }

    // Procura o executável do jogo (ex.: x64/...-Shipping....exe); o NexusGuard.exe, na pasta NexusGuard, não é o jogo
    public static IEnumerator FindAndSetExecutable(string installPath, TMP_Text fileNameText, Button playButton, Action<FindExecutableResult> callback)
    {
        var result = new FindExecutableResult();
        // The trailing separator limits the exclusion to that folder itself: with install folder
        // /g, /g/NexusGuard/NexusGuard.exe is dropped but /g/NexusGuardOld/a.exe is kept.
        string nexusGuardPath = Path.Combine(installPath, "NexusGuard") + Path.DirectorySeparatorChar;
        try
        {
            string[] exes = Directory.GetFiles(installPath, "*.exe", SearchOption.AllDirectories)
                .Where(exe => !exe.StartsWith(nexusGuardPath))
                .ToArray();
            if (exes.Length > 0)
            {
                result.Success = true;
                // If several executables remain, the first one in Directory.GetFiles order is
                // taken.
                result.ExePath = exes[0];
                playButton.interactable = true;
                fileNameText.text = "Executável encontrado: " + Path.GetFileName(result.ExePath);
            }
            else
            {
                // On failure the play button's state is left unchanged.
                result.ErrorMessage = "Erro: executável do jogo não encontrado em " + installPath;
            }
        }
        catch (Exception ex)
        {
            result.ErrorMessage = "Erro ao procurar o executável: " + ex.Message;
        }
        callback(result);
        yield break;
    }

    public static void ExecuteGame(string exePath, TMP_Text fileNameText)
    {
        // A null or empty path, as when no executable was found, ends here with the message.
        if (string.IsNullOrEmpty(exePath) || !File.Exists(exePath))
        {
            fileNameText.text = "Erro: executável do jogo não encontrado.";
            UnityEngine.Debug.LogError(fileNameText.text);
            return;
        }

        try
        {
            Process.Start(new ProcessStartInfo(exePath) { WorkingDirectory = Path.GetDirectoryName(exePath), UseShellExecute = false });
            fileNameText.text = "Jogo iniciado!";
        }
        catch (Exception ex)
        {
            fileNameText.text = "Erro ao iniciar o jogo: " + ex.Message;
            UnityEngine.Debug.LogError(fileNameText.text);
        }
    }
}
