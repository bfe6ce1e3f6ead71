/*
 * Runs the scene in a console. A background thread queues each line read from standard input, and
 * about every 20 ms the main thread runs one engine frame and then every queued command. Commands
 * reach the scene's objects as the UI would, so clicking a disabled button is refused and only
 * prints a notice. At end of input the reader queues "quit", which ends Main.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using UnityEngine;

/// <summary>
/// The host's part of the engine for the launcher's scene: runs the frames until quit and takes the
/// user's input as typed lines.
/// </summary>
public static class Program
{
    const string Help = "Comandos: type INPUT TEXTO | click BOTÃO | select DROPDOWN VALOR | show | quit\n" +
        "  inputs: dn   botões: check play screen1 screen2 back tab1 tab2 open close sample   dropdowns: plain placeholder";

    public static void Main()
    {
        var scene = new Scene();
        var lines = new BlockingCollection<string>();
        // The thread is a background thread, so a reader still blocked in ReadLine does not keep
        // the process alive after Main returns.
        new Thread(() => { string line; while ((line = Console.ReadLine()) != null) lines.Add(line); lines.Add("quit"); }) { IsBackground = true }.Start();
        Console.WriteLine(Help);
        while (true)
        {
            EngineLoop.Frame();
            while (lines.TryTake(out string line))
            {
                if (line.Trim() == "quit")
                    return;
                // The line is split into at most three parts, so the text given to type keeps its
                // spaces: "type dn cn=a b" gives type, dn and "cn=a b".
                Run(scene, line.Trim().Split(new[] { ' ' }, 3));
            }
            Thread.Sleep(20);
        }
    }

    static void Run(Scene scene, string[] words)
    {
        // A type command with no text, as in "type dn", clears the input to empty.
        if (words[0] == "type" && words.Length > 1 && scene.Inputs.ContainsKey(words[1]))
            scene.Inputs[words[1]].text = words.Length > 2 ? words[2] : "";
        else if (words[0] == "click" && words.Length == 2 && scene.Buttons.ContainsKey(words[1]))
        {
            if (scene.Buttons[words[1]].interactable)
                scene.Buttons[words[1]].onClick.Invoke();
            else
                Console.WriteLine(words[1] + ": botão desativado");
        }
        else if (words[0] == "select" && words.Length == 3 && scene.Dropdowns.ContainsKey(words[1]) && int.TryParse(words[2], out int value))
            scene.Dropdowns[words[1]].value = value;
        else if (words[0] == "show")
        {
            foreach (var text in scene.Texts)
                Console.WriteLine($"{text.Key}: {text.Value.text.Replace("\n", " | ")}");
            Console.WriteLine($"progresso: {scene.ProgressBar.value:F2}   play: {(scene.Buttons["play"].interactable ? "ativo" : "desativado")}");
            Console.WriteLine("painéis visíveis: " + string.Join(" ", scene.Panels.Where(p => p.Value.activeSelf).Select(p => p.Key)));
        }
        else
            Console.WriteLine(Help);
    }
}
