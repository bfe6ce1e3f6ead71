// Makes a site folder for the stand-in server, so one run shows install, update and launch:
// NexusGuard/raw/main/ the NexusGuard files (NexusGuard.exe is the stand-in program), fullpatch/patch.zip
// holding the game's .exe (the stand-in program) under x64/ and an older copy of the .pak, and
// manifest.json listing the current .pak with its .ucas and .utoc under TVSR_CPlusPlus/Content/Paks/.
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

public static class Site
{
    const string Paks = "TVSR_CPlusPlus/Content/Paks/";
    const string Pak = "pakchunk1-Windows";

    public static void Make(string folder)
    {
        string program = typeof(StandInProgram).Assembly.Location;
        string nexusGuard = Path.Combine(folder, "NexusGuard", "raw", "main");
        Directory.CreateDirectory(nexusGuard);
        File.Copy(program, Path.Combine(nexusGuard, "NexusGuard.exe"), true);
        File.WriteAllText(Path.Combine(nexusGuard, "NexusGuard.exe.config"), "<?xml version=\"1.0\"?>\n<configuration />\n");
        foreach (string name in new[] { "Newtonsoft.Json.dll", "Newtonsoft.Json.xml", "NexusGuard.pdb" })
            File.WriteAllText(Path.Combine(nexusGuard, name), "stand-in " + name);

        Directory.CreateDirectory(Path.Combine(folder, Paks));
        string manifest = "{\n  \"update\": true,\n  \"files\": [ {" + Content(folder, ".pak") +
            ",\n    \"ucas\": {" + Content(folder, ".ucas") + "},\n    \"utoc\": {" + Content(folder, ".utoc") + "} } ]\n}\n";
        File.WriteAllText(Path.Combine(folder, "manifest.json"), manifest);

        Directory.CreateDirectory(Path.Combine(folder, "fullpatch"));
        string zip = Path.Combine(folder, "fullpatch", "patch.zip");
        File.Delete(zip);
        using (ZipArchive archive = ZipFile.Open(zip, ZipArchiveMode.Create))
        {
            archive.CreateEntryFromFile(program, "x64/TVSR-Win64-Shipping.exe");
            using (Stream entry = archive.CreateEntry(Paks + Pak + ".pak").Open())
            {
                byte[] old = Bytes(".pak", 1);
                entry.Write(old, 0, old.Length);
            }
        }
    }

    static byte[] Bytes(string extension, int version) =>
        Encoding.UTF8.GetBytes(string.Concat(Enumerable.Repeat($"{Pak}{extension} versão {version}\n", 4000)));

    // Writes the content file and gives its manifest fields
    static string Content(string folder, string extension)
    {
        string file = Paks + Pak + extension;
        byte[] data = Bytes(extension, 2);
        File.WriteAllBytes(Path.Combine(folder, file), data);
        string hash;
        using (MD5 md5 = MD5.Create())
            hash = BitConverter.ToString(md5.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        return $" \"file\": \"{file}\", \"size\": {data.Length}, \"hash\": \"{hash}\" ";
    }
}
