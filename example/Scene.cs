/*
 * Builds the launcher's scene in code: named UI objects kept in one dictionary per kind, the
 * scripts with their fields filled, and the button listeners. Public fields are set in object
 * initializers, and private serialized fields are set by reflection through Set. The engine loop
 * is cleared first, so whatever an earlier Scene registered is forgotten, as when a test builds
 * several scenes.
 */
using System.Collections.Generic;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The launcher's scene as Unity would load it: its objects by name, the scripts with their fields set
/// as the scene sets them, and the buttons wired as the inspector wires them.
/// </summary>
public class Scene
{
    public readonly Dictionary<string, GameObject> Panels = new Dictionary<string, GameObject>();
    public readonly Dictionary<string, TMP_Text> Texts = new Dictionary<string, TMP_Text>();
    public readonly Dictionary<string, Button> Buttons = new Dictionary<string, Button>();
    public readonly Dictionary<string, TMP_InputField> Inputs = new Dictionary<string, TMP_InputField>();
    public readonly Dictionary<string, TMP_Dropdown> Dropdowns = new Dictionary<string, TMP_Dropdown>();
    public readonly Slider ProgressBar = new Slider();
    public readonly AuthorizationManager Auth;
    public readonly PatcherDownload Patcher;
    public readonly RouteManager Routes;
    public readonly TabController Tabs;

    public Scene()
    {
        EngineLoop.Clear();
        Auth = new AuthorizationManager
        {
            formPanel = Add(Panels, "form"), dnInput = Add(Inputs, "dn"), statusText = Text("status"),
            checkButton = Add(Buttons, "check"), loadingPanel = Add(Panels, "loading")
        };
        // Add returns the panel already stored under "loading", the same one just given to Auth,
        // and this hides it at start.
        Add(Panels, "loading").SetActive(false);
        Patcher = new PatcherDownload
        {
            progressBar = ProgressBar, fileNameText = Text("file"), progressPercentText = Text("percent"),
            speedText = Text("speed"), connectionStatusText = Text("connection"), playButton = Add(Buttons, "play"), authManager = Auth
        };
        Buttons["play"].onClick.AddListener(Patcher.ExecuteGame);

        Routes = new RouteManager { telas = new List<GameObject> { Add(Panels, "screen1"), Add(Panels, "screen2") }, botaoVoltar = Add(Buttons, "back") };
        Panels["screen2"].SetActive(false);
        Add(Buttons, "screen1").onClick.AddListener(() => Routes.TrocarPara(Panels["screen1"]));
        Add(Buttons, "screen2").onClick.AddListener(() => Routes.TrocarPara(Panels["screen2"]));

        Tabs = new TabController();
        // The names "tab1" and "tab2" are used in both Buttons and Panels. These are separate
        // dictionaries, so each name gives a button and a distinct panel. Set looks up the private
        // field by its exact name; a name the script lacks makes GetField return null and the call
        // throw.
        Set(Tabs, "tabs", new[]
        {
            new TabController.TabButtonPair { button = Add(Buttons, "tab1"), canvas = Add(Panels, "tab1") },
            new TabController.TabButtonPair { button = Add(Buttons, "tab2"), canvas = Add(Panels, "tab2") }
        });

        var modal = new ModalController();
        Set(modal, "modalPanel", Add(Panels, "modal"));
        Set(modal, "openButton", Add(Buttons, "open"));
        Set(modal, "closeButton", Add(Buttons, "close"));

        var sample = new DropdownSample();
        Set(sample, "text", Text("sample"));
        Set(sample, "dropdownWithoutPlaceholder", Add(Dropdowns, "plain"));
        Set(sample, "dropdownWithPlaceholder", Add(Dropdowns, "placeholder"));
        // The placeholder dropdown starts at -1, while the plain one keeps the default 0.
        Dropdowns["placeholder"].value = -1;
        Add(Buttons, "sample").onClick.AddListener(sample.OnButtonClick);
    }

    /// <summary>
    /// Returns the object stored under the name, creating and storing one the first time, so asking
    /// twice for the same name yields the same object.
    /// </summary>
    static T Add<T>(Dictionary<string, T> objects, string name) where T : Object, new()
    {
        if (!objects.TryGetValue(name, out T obj))
            objects[name] = obj = new T();
        return obj;
    }

    /// <summary>
    /// Unlike Add, this always stores a new object under the name and replaces any earlier one. The
    /// cast holds because the entry was just created as a TextMeshProUGUI.
    /// </summary>
    TextMeshProUGUI Text(string name) => (TextMeshProUGUI)(Texts[name] = new TextMeshProUGUI());

    // Sets a private [SerializeField] field, as the scene does
    static void Set(object script, string field, object value) =>
        script.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(script, value);
}
