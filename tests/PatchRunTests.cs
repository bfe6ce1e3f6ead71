/*
 * Drives one whole patch run from authorization to launch, with the install folder wiped before
 * each test. StartAuthorized builds the scene, runs one engine frame and then fires the
 * authorization callback. AssertFinished waits up to 60 seconds for the launched marker file and
 * then checks the finished state. One test serves a made site from the start. The other first lets
 * the download fail against a port with nothing listening, then starts a server on that same port
 * and expects the run to recover.
 */
using System.IO;
using UnityEngine;
using Xunit;

/// <summary>The whole patch run through PatcherDownload as the example's scene joins it, begun behind the licence check.</summary>
public class PatchRunTests
{
    readonly string install = AppPaths.InstallPath;

    public PatchRunTests()
    {
        Assert.StartsWith(Path.GetTempPath(), install); // a scratch home, never a real install
        if (Directory.Exists(install))
            Directory.Delete(install, true);
    }

    Scene StartAuthorized()
    {
        var scene = new Scene();
        // One frame runs before OnAuthorized, so the scene's scripts have started before
        // authorization arrives.
        EngineLoop.Frame();
        scene.Auth.OnAuthorized();
        return scene;
    }

    bool Launched() => File.Exists(Path.Combine(install, "x64", "ran.log"));

    void AssertFinished(Scene scene, string site)
    {
        // If the wait times out, the failure message shows the scene's "file" text.
        Assert.True(EngineLoop.RunUntil(Launched, 60), scene.Texts["file"].text);
        Assert.True(File.Exists(Path.Combine(install, "NexusGuard", "ran.log")));
        Assert.True(scene.Buttons["play"].interactable);
        // After a finished run the state file must be gone while the manifest stays.
        Assert.False(File.Exists(Path.Combine(install, "patcher_state.json")));
        Assert.True(File.Exists(Path.Combine(install, "manifest.json")));
        string pak = Path.Combine("TVSR_CPlusPlus", "Content", "Paks", "pakchunk1-Windows.pak");
        // The pak must match the site's copy byte for byte.
        Assert.Equal(File.ReadAllBytes(Path.Combine(site, pak)), File.ReadAllBytes(Path.Combine(install, pak)));
    }

    [Fact]
    public void InstallsUpdatesAndLaunches()
    {
        using (TestSite.Serve(out string site))
        {
            Scene scene = StartAuthorized();
            AssertFinished(scene, site);
            Assert.True(File.Exists(Path.Combine(install, "NexusGuard", "NexusGuard.exe")));
        }
    }

    [Fact]
    public void StopsWithoutConnectionAndResumesWhenTheServerIsBack()
    {
        string site = TestSite.NewFolder();
        Site.Make(site);
        // The scripts now point at this port, but nothing listens on it yet, so the first download
        // must fail.
        int port = TestSite.PointAtFreePort();
        Scene scene = StartAuthorized();
        Assert.True(EngineLoop.RunUntil(() => scene.Texts["file"].text == "Erro: Falha ao baixar NexusGuard.exe", 10));
        Assert.Equal("Sem conexão", scene.Texts["connection"].text);

        // The server opens on the port the scene already targets, so the same scene must reconnect
        // without being rebuilt.
        using (new StandInServer(site, port))
        {
            Assert.True(EngineLoop.RunUntil(() => scene.Texts["connection"].text == "Conectado", 15));
            AssertFinished(scene, site);
        }
    }
}
