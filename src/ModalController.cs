/*
 * Shows a panel when one button is clicked and hides it when another is clicked, starting with the
 * panel hidden.
 */
using UnityEngine;
using UnityEngine.UI;

public class ModalController : MonoBehaviour
{
    [Header("Referências")]
    [SerializeField] private GameObject modalPanel;
    [SerializeField] private Button openButton;
    [SerializeField] private Button closeButton;

    /// <summary>
    /// All three references must be set in the Inspector, since none is null-checked.
    /// </summary>
    void Start()
    {
        // Garante que o modal comece fechado
        modalPanel.SetActive(false);

        // Associa os eventos aos botões
        openButton.onClick.AddListener(OpenModal);
        closeButton.onClick.AddListener(CloseModal);
    }

    void OpenModal()
    {
        modalPanel.SetActive(true);
    }

    void CloseModal()
    {
        modalPanel.SetActive(false);
    }
}
