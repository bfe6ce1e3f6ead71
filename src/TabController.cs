/*
 * Wires each tab's button to show its paired canvas and shows the tab at defaultTabIndex on Start.
 * Showing a tab activates its canvas and deactivates every other non-null canvas.
 */
using UnityEngine;
using UnityEngine.UI;

public class TabController : MonoBehaviour
{
    [SerializeField]
    private TabButtonPair[] tabs;
    [SerializeField]
    private int defaultTabIndex;

    private void Start()
    {
        for (int i = 0; i < tabs.Length; i++)
        {
            // Copies the loop variable so each listener keeps its own index instead of sharing the
            // last one.
            int index = i;
            if (tabs[i].button != null)
            {
                tabs[i].button.onClick.AddListener(() =>
                {
                    ShowTab(index);
                });
            }
        }

        ShowTab(defaultTabIndex);
    }

    public void ShowTab(int index)
    {
        if (index < 0 || index >= tabs.Length)
        {
            Debug.LogWarning($"Índice de aba inválido: {index}. Deve estar entre 0 e {tabs.Length - 1}.");
            return;
        }

        for (int i = 0; i < tabs.Length; i++)
        {
            if (tabs[i].canvas != null)
                tabs[i].canvas.SetActive(i == index);
        }
    }

    [System.Serializable]
    public struct TabButtonPair
    {
        public Button button;
        public GameObject canvas;
    }
}
