using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;

public class RouteManager : MonoBehaviour
{
    [Header("Telas (Views)")]
    public List<GameObject> telas; // arraste os canvas ou objetos raíz de cada tela

    [Header("Botão de Voltar")]
    public Button botaoVoltar;

    private GameObject telaAtual;
    private Stack<GameObject> historico = new Stack<GameObject>();

    void Start()
    {
        if (botaoVoltar != null)
            botaoVoltar.onClick.AddListener(Voltar);

        // abre a primeira tela por padrão
        if (telas.Count > 0)
            TrocarPara(telas[0]);
    }

    public void TrocarPara(GameObject novaTela)
    {
        // Reopening the screen that is already current adds no history entry.
        if (telaAtual != null && telaAtual != novaTela)
        {
            historico.Push(telaAtual); // empilha a tela atual antes de trocar
            telaAtual.SetActive(false);
        }

        telaAtual = novaTela;
        telaAtual.SetActive(true);
    }

    public void Voltar()
    {
        // With empty history the current screen stays visible, so Back never leaves no screen
        // shown.
        if (telaAtual != null && historico.Count > 0)
            telaAtual.SetActive(false);

        if (historico.Count > 0)
        {
            telaAtual = historico.Pop(); // volta para a última tela empilhada
            telaAtual.SetActive(true);
        }
    }

    // resetar o historico sem voltar
    public void ResetarHistorico()
    {
        // Only the stack is cleared; the current screen stays active.
        historico.Clear();
    }
}
