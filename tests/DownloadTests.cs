using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>The download, licence and launch jobs, through the scripts' own code against the stand-in server.</summary>
public class DownloadTests
{
    /// <summary>
    /// xUnit makes a new instance for each test, so every test starts with a fresh folder and fresh
    /// UI objects.
    /// </summary>
    readonly string install = TestSite.NewFolder();
    readonly Slider bar = new Slider();
    readonly TMP_Text fileName = new TMP_Text(), percent = new TMP_Text(), speed = new TMP_Text(), connection = new TMP_Text();

    string NexusGuard(string site, string file) => Path.Combine(site, "NexusGuard", "raw", "main", file);

    [Fact]
    public void NexusGuardDownloadsOnlyMissingFilesThenIsUpToDate()
    {
        using (TestSite.Serve(out string site))
        {
            // A NexusGuard.pdb already present with other content is kept after the run, so files
            // that already exist are not fetched again.
            File.WriteAllText(Path.Combine(install, "NexusGuard.pdb"), "local");
            TestSite.Run(NexusGuardDownloader.DownloadNexusGuard(install, bar, fileName, percent, speed, connection));
            Assert.True(NexusGuardDownloader.LastDownloadResult.Success);
            Assert.Equal(File.ReadAllBytes(NexusGuard(site, "NexusGuard.exe")), File.ReadAllBytes(Path.Combine(install, "NexusGuard.exe")));
            Assert.Equal("local", File.ReadAllText(Path.Combine(install, "NexusGuard.pdb")));

            TestSite.Run(NexusGuardDownloader.DownloadNexusGuard(install, bar, fileName, percent, speed, connection));
            Assert.Equal("NexusGuard já está atualizado.", fileName.text);
        }
    }

    /// <summary>
    /// Leaves the state of an interrupted NexusGuard.exe download: all other NexusGuard files in
    /// place, no exe, a 1000-byte .temp file of 'X' bytes, and a .meta file holding the given
    /// expected size.
    /// </summary>
    void LeaveHalfExe(string site, long size)
    {
        foreach (string file in Directory.GetFiles(NexusGuard(site, "")).Where(f => !f.EndsWith("NexusGuard.exe")))
            File.Copy(file, Path.Combine(install, Path.GetFileName(file)), true);
        File.Delete(Path.Combine(install, "NexusGuard.exe"));
        File.WriteAllBytes(Path.Combine(install, "NexusGuard.exe.temp"), Enumerable.Repeat((byte)'X', 1000).ToArray());
        File.WriteAllText(Path.Combine(install, "NexusGuard.exe.meta"), size.ToString());
    }

    [Fact]
    public void NexusGuardFinishesAHalfDownloadWithARangeRequestOrStartsOverWithout()
    {
        string site;
        byte[] exe;
        using (TestSite.Serve(out site))
        {
            exe = File.ReadAllBytes(NexusGuard(site, "NexusGuard.exe"));
            LeaveHalfExe(site, exe.Length);
            // The asserts below prove a resume. The first 1000 bytes stay 'X', bytes the server
            // never sent, and the rest equals the server's file from offset 1000, as a request for
            // bytes=1000- returns.
            TestSite.Run(NexusGuardDownloader.DownloadNexusGuard(install, bar, fileName, percent, speed, connection));

            byte[] got = File.ReadAllBytes(Path.Combine(install, "NexusGuard.exe"));
            Assert.Equal(exe.Length, got.Length);
            Assert.All(got.Take(1000), b => Assert.Equal((byte)'X', b));
            Assert.Equal(exe.Skip(1000), got.Skip(1000));
        }

        // The first server is stopped. This one sends the whole file whatever Range asks, so the
        // job must drop the stale .temp file and end with the server's bytes exactly.
        LeaveHalfExe(site, exe.Length);
        using (TestSite.ServeIgnoringRange(exe))
            TestSite.Run(NexusGuardDownloader.DownloadNexusGuard(install, bar, fileName, percent, speed, connection));
        Assert.Equal(exe, File.ReadAllBytes(Path.Combine(install, "NexusGuard.exe")));
    }

    [Fact]
    public void NexusGuardStopsOnAnHttpErrorAndAsksTheSizeAgainNextTime()
    {
        using (TestSite.Serve(out string site))
        {
            // The .meta file claims 1,000,000 bytes, not the file's real size. The first run has
            // to fail with the message and the second has to succeed with the real length, so the
            // failed run must not keep that size.
            LeaveHalfExe(site, 1000000);
            TestSite.Run(NexusGuardDownloader.DownloadNexusGuard(install, bar, fileName, percent, speed, connection));
            Assert.False(NexusGuardDownloader.LastDownloadResult.Success);
            Assert.Equal("Falha ao baixar NexusGuard.exe", fileName.text);

            TestSite.Run(NexusGuardDownloader.DownloadNexusGuard(install, bar, fileName, percent, speed, connection));
            Assert.True(NexusGuardDownloader.LastDownloadResult.Success);
            Assert.Equal(new FileInfo(NexusGuard(site, "NexusGuard.exe")).Length, new FileInfo(Path.Combine(install, "NexusGuard.exe")).Length);
        }
    }

    void InstallFullPatch() =>
        TestSite.Run(ZipDownloader.DownloadAndExtractZip(install, bar, fileName, percent, speed, "https://update.patcher.example/fullpatch/patch.zip", connection));

    [Fact]
    public void ZipInstallsTheFullPatchOnceThenSaysInstalled()
    {
        using (TestSite.Serve(out string site))
        {
            // A size file left over from another patch must not stop the install.
            File.WriteAllText(Path.Combine(install, "patch.zip.size"), "1000000"); // left by an earlier patch
            InstallFullPatch();
            Assert.True(ZipDownloader.LastExtractionResult.Success);
            Assert.True(File.Exists(Path.Combine(install, "x64", "TVSR-Win64-Shipping.exe")));
            Assert.True(File.Exists(Path.Combine(install, "TVSR_CPlusPlus", "Content", "Paks", "pakchunk1-Windows.pak")));
            Assert.False(File.Exists(Path.Combine(install, "patch.zip")));
        }

        // The server is stopped now, so the success and the message come from the local
        // manifest.json alone.
        File.WriteAllText(Path.Combine(install, "manifest.json"), "{}");
        InstallFullPatch();
        Assert.True(ZipDownloader.LastExtractionResult.Success);
        Assert.Equal("Jogo já instalado.", fileName.text);
    }

    [Fact]
    public void ZipSkipsEntriesLeavingTheInstallFolderAndDeletesACorruptZip()
    {
        using (TestSite.Serve(out string site))
        {
            // Swaps in a zip with one entry that climbs out of the install folder; extraction must
            // skip that entry and still write ok.txt.
            string zip = Path.Combine(site, "fullpatch", "patch.zip");
            File.Delete(zip);
            using (ZipArchive archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            {
                archive.CreateEntry("../evil.txt");
                archive.CreateEntry("ok.txt");
            }
            InstallFullPatch();
            Assert.True(File.Exists(Path.Combine(install, "ok.txt")));
            Assert.False(File.Exists(Path.Combine(install, "..", "evil.txt")));

            // With a corrupt download the job fails with its message, and the bad zip is deleted.
            File.WriteAllText(zip, "not a zip");
            InstallFullPatch();
            Assert.False(ZipDownloader.LastExtractionResult.Success);
            Assert.Equal("Arquivo ZIP corrompido.", ZipDownloader.LastExtractionResult.ErrorMessage);
            Assert.False(File.Exists(Path.Combine(install, "patch.zip")));
        }
    }

    [Fact]
    public void ManifestUpdatesChangedFilesThenDownloadsNothing()
    {
        using (TestSite.Serve(out string site))
        {
            // Reads the site's own manifest for the paths, then leaves a different local copy of
            // the .pak, so its hash differs from the server's.
            var manifest = JsonConvert.DeserializeObject<ManifestManager.Manifest>(File.ReadAllText(Path.Combine(site, "manifest.json")));
            string pak = manifest.files[0].file;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(install, pak)));
            File.WriteAllText(Path.Combine(install, pak), "older copy");

            TestSite.Run(ManifestManager.DownloadChangedFiles(install, bar, fileName, percent, speed));
            Assert.True(ManifestManager.LastUpdateResult.Success);
            foreach (string file in new[] { pak, manifest.files[0].ucas.file, manifest.files[0].utoc.file })
                Assert.Equal(File.ReadAllBytes(Path.Combine(site, file)), File.ReadAllBytes(Path.Combine(install, file)));
            Assert.True(File.Exists(Path.Combine(install, "manifest.json")));

            // On the second run the hashes match, so the .pak must not be written again and its
            // write time stays the same.
            DateTime written = File.GetLastWriteTimeUtc(Path.Combine(install, pak));
            TestSite.Run(ManifestManager.DownloadChangedFiles(install, bar, fileName, percent, speed));
            Assert.True(ManifestManager.LastUpdateResult.Success);
            Assert.Equal("Todos os arquivos estão atualizados.", fileName.text);
            Assert.Equal(written, File.GetLastWriteTimeUtc(Path.Combine(install, pak)));
        }
    }

    [Theory]
    [InlineData("hash", "Erro: Hash inválido")]
    [InlineData("size", "Erro: Tamanho inválido")]
    [InlineData("path", "Caminho de arquivo inválido")]
    [InlineData("broken", "Erro ao deserializar manifest remoto")]
    public void ManifestErrorsEndWithTheirMessage(string fault, string message)
    {
        using (TestSite.Serve(out string site))
        {
            string manifestPath = Path.Combine(site, "manifest.json");
            string pak = Path.Combine(site, JsonConvert.DeserializeObject<ManifestManager.Manifest>(File.ReadAllText(manifestPath)).files[0].file);
            // hash: all-zero bytes of the same length keep the size but change the MD5. size: one
            // extra byte. path: the .pak entry points out of the install folder. broken: truncated
            // JSON.
            if (fault == "hash")
                File.WriteAllBytes(pak, new byte[new FileInfo(pak).Length]);
            if (fault == "size")
                File.AppendAllText(pak, "!");
            if (fault == "path")
                File.WriteAllText(manifestPath, File.ReadAllText(manifestPath).Replace("\"TVSR_CPlusPlus/Content/Paks/pakchunk1-Windows.pak\"", "\"../outside.pak\""));
            if (fault == "broken")
                File.WriteAllText(manifestPath, "{ \"files\": [");

            TestSite.Run(ManifestManager.DownloadChangedFiles(install, bar, fileName, percent, speed));
            Assert.False(ManifestManager.LastUpdateResult.Success);
            // StartsWith is used because the message may carry more detail after the fixed part;
            // the same text must also be shown in the file name text.
            Assert.StartsWith(message, ManifestManager.LastUpdateResult.ErrorMessage);
            Assert.Equal(ManifestManager.LastUpdateResult.ErrorMessage, fileName.text);
        }
    }

    /// <summary>
    /// One frame runs first, so the Start methods registered by the new Scene run before the click.
    /// Then frames run for up to 10 seconds until the status text is set.
    /// </summary>
    static Scene CheckLicence()
    {
        var scene = new Scene();
        EngineLoop.Frame();
        scene.Inputs["dn"].text = "cn=usuario";
        scene.Buttons["check"].onClick.Invoke();
        Assert.True(EngineLoop.RunUntil(() => scene.Texts["status"].text != "", 10));
        return scene;
    }

    [Fact]
    public void LicenceServerRefusesAndAnAbsentServerIsAConnectionError()
    {
        using (TestSite.Serve(out _))
        {
            Scene scene = CheckLicence();
            Assert.Equal("Usuário não autorizado.", scene.Texts["status"].text);
            Assert.True(scene.Panels["form"].activeSelf);
            Assert.False(scene.Panels["loading"].activeSelf);
            Assert.False(File.Exists(scene.Auth.localAuthFile));
        }

        // After PointAtFreePort the check has to end with a connection error message.
        TestSite.PointAtFreePort();
        Assert.StartsWith("Erro na conexão", CheckLicence().Texts["status"].text);
    }

    [Fact]
    public void MissingNexusGuardIsNotStarted()
    {
        // The install folder is new and empty, so there is no NexusGuard.exe to start.
        Assert.False(GameExecutor.ExecuteNexusGuard(install, fileName));
        Assert.StartsWith("Erro: NexusGuard.exe não encontrado", fileName.text);
    }
}
