using TMPro;
using UnityEngine;

/// <summary>
/// This sample shows how to retrieve the current selected entry of both
/// - the dropdown without placeholder, and the dropdown with placeholder
///
/// This is showing the different situations which can occur, i.e. that the values will be different when there is a placeholder set.
///
/// This sample itself is not required for basic usage of the plugin.
/// </summary>
public class DropdownSample : MonoBehaviour
{
    [SerializeField]
    private TextMeshProUGUI text;
    [SerializeField]
    private TMP_Dropdown dropdownWithoutPlaceholder;
    [SerializeField]
    private TMP_Dropdown dropdownWithPlaceholder;

    public void OnButtonClick()
    {
        // Only the placeholder dropdown is checked. A value of -1 there counts as no selection,
        // and the other dropdown's value is shown as it is.
        text.text = dropdownWithPlaceholder.value > -1
            ? "Selected values:\n" + dropdownWithoutPlaceholder.value + " - " + dropdownWithPlaceholder.value
            : "Error: Please make a selection";
    }

}
