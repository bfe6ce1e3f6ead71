// Stand-in for TextMesh Pro (part of the host engine): only the members that the launcher's scripts call.
namespace TMPro
{
    public class TMP_Text : UnityEngine.Object
    {
        public string text { get; set; } = "";
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }

    public class TMP_InputField : UnityEngine.Object
    {
        public string text { get; set; } = "";
    }

    public class TMP_Dropdown : UnityEngine.Object
    {
        public int value { get; set; }
    }
}
