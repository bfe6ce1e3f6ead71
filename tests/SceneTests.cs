/*
 * Checks the scene scripts that work without a server, using only clicks and a few direct calls.
 * Each test builds a fresh Scene and runs one frame so that Start sets the initial panels. Helpers
 * read whether a panel is active and invoke a button's onClick.
 */
using UnityEngine;
using Xunit;

/// <summary>The jobs that need no server, through the scripts' own Start and button clicks.</summary>
public class SceneTests
{
    readonly Scene scene;

    public SceneTests()
    {
        // Any request the scripts make finds nothing listening on this port.
        TestSite.PointAtFreePort();
        scene = new Scene();
        EngineLoop.Frame();
    }

    bool Active(string panel) => scene.Panels[panel].activeSelf;

    void Click(string button) => scene.Buttons[button].onClick.Invoke();

    [Fact]
    public void RouteManagerSwitchesGoesBackAndResets()
    {
        Assert.True(Active("screen1"));
        Click("screen2");
        Assert.True(Active("screen2"));
        Assert.False(Active("screen1"));
        Click("back");
        Assert.True(Active("screen1"));
        Assert.False(Active("screen2"));

        Click("screen2");
        // Clearing the history means the next back click has nothing to return to, so screen2
        // stays shown.
        scene.Routes.ResetarHistorico();
        Click("back");
        Assert.False(Active("screen1"));
        Assert.True(Active("screen2"));
    }

    [Fact]
    public void TabControllerShowsDefaultThenClickedTabAndIgnoresInvalidIndex()
    {
        Assert.True(Active("tab1"));
        Assert.False(Active("tab2"));
        Click("tab2");
        Assert.False(Active("tab1"));
        Assert.True(Active("tab2"));
        // Only tab1 and tab2 exist, so index 2 has no tab and the shown tab must not change.
        scene.Tabs.ShowTab(2);
        Assert.False(Active("tab1"));
        Assert.True(Active("tab2"));
    }

    [Fact]
    public void ModalStartsClosedOpensAndCloses()
    {
        Assert.False(Active("modal"));
        Click("open");
        Assert.True(Active("modal"));
        Click("close");
        Assert.False(Active("modal"));
    }

    [Fact]
    public void DropdownSampleShowsBothValuesOrAsksForASelection()
    {
        // Neither dropdown has been set yet, so the sample asks for a selection.
        Click("sample");
        Assert.Equal("Error: Please make a selection", scene.Texts["sample"].text);
        scene.Dropdowns["plain"].value = 2;
        scene.Dropdowns["placeholder"].value = 0;
        Click("sample");
        // The text lists the plain dropdown's value first and then the placeholder dropdown's
        // value.
        Assert.Equal("Selected values:\n2 - 0", scene.Texts["sample"].text);
    }

    [Fact]
    public void EmptyDnIsRefusedWithoutARequest()
    {
        scene.Inputs["dn"].text = "   ";
        Click("check");
        Assert.Equal("Informe um DN válido!", scene.Texts["status"].text);
        Assert.False(Active("loading"));
        // Half a second of frames passes to show that no late response replaces the refusal
        // message.
        EngineLoop.RunUntil(() => false, 0.5);
        Assert.Equal("Informe um DN válido!", scene.Texts["status"].text);
    }
}
