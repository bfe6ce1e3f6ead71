using System;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;
using TMPro;
using UnityEngine.UI;

/// <summary>
/// Field names must match the API's JSON keys, since JsonUtility maps by name; absent bools read as
/// false.
/// </summary>
[Serializable]
public class AuthResponse
{
    public bool success; // Resposta da API
    public string dn; // DN retornado (pode ser vazio se não achar)
    public bool is_authorized; // true/false
    public string authorized_version; // Ex.: "1.0.0", se autorizado
    public string message; // Mensagem de retorno da API
}

/// <summary>
/// These field names are the keys in auth.json; renaming one makes existing saved files lose that
/// value.
/// </summary>
[Serializable]
public class LocalAuthData
{
    public bool isAuthorized; // Persistência local
    public string dn;
    public string authorizedVersion;
}

public class AuthorizationManager : MonoBehaviour
{
    [Header("Form Elements")]
    public GameObject formPanel; // Painel do formulário
    public TMP_InputField dnInput; // Campo de entrada do DN
    public TMP_Text statusText; // Exibe mensagens de status
    public Button checkButton; // Botao de checagem

    [Header("Loading")]
    public GameObject loadingPanel; // Painel de carregamento

    private void Start()
    {
        // Adiciona listener ao clicar no botão
        if (checkButton != null)
        {
            checkButton.onClick.AddListener(OnCheckButtonClicked);
        }

        // Se já estiver autorizado, esconde o formulário
        if (IsAlreadyAuthorized() && formPanel != null)
        {
            formPanel.SetActive(false);
        }
    }

    private void OnCheckButtonClicked()
    {
        // Ativa loading
        if (loadingPanel != null)
        {
            loadingPanel.SetActive(true);
        }

        // Executa a lógica existente
        CheckAuthorization();
    }

    /// <summary>
    /// No file means not authorized; otherwise the saved flag decides without contacting the API.
    /// </summary>
    public bool IsAlreadyAuthorized()
    {
        if (!File.Exists(localAuthFile))
            return false;

        string json = File.ReadAllText(localAuthFile);
        LocalAuthData data = JsonUtility.FromJson<LocalAuthData>(json);
        return data.isAuthorized;
    }

    public string localAuthFile => Path.Combine(Application.persistentDataPath, "auth.json");

    /// <summary>
    /// Fired only after a successful online check; Start never fires it for a saved authorization.
    /// </summary>
    public Action OnAuthorized;

    public void CheckAuthorization()
    {
        // Trimmed so a whitespace-only DN counts as empty and no request is sent.
        string dn = dnInput.text.Trim();
        if (string.IsNullOrEmpty(dn))
        {
            statusText.text = "Informe um DN válido!";
            if (loadingPanel != null) loadingPanel.SetActive(false);
            return;
        }

        StartCoroutine(QueryApi(dn));
    }

    private System.Collections.IEnumerator QueryApi(string dn)
    {
        // Monta o GET para a sua API
        string url = "https://patch.example/public/api/patch/check?dn=" + Uri.EscapeDataString(dn);

        using UnityWebRequest request = UnityWebRequest.Get(url);
        yield return request.SendWebRequest();

        // ---- Proteção Contra Extensões ----
        string rawResponse = request.downloadHandler?.text;
        // An empty body counts as a connection failure; a non-empty body is parsed even on HTTP
        // errors.
        if (string.IsNullOrEmpty(rawResponse))
        {
            statusText.text = "Erro na conexão: " + request.error;

            if (loadingPanel != null)
                loadingPanel.SetActive(false);

            yield break;
        }

        // ---- Agora sim parseia o JSON ----
        AuthResponse response;
        try
        {
            response = JsonUtility.FromJson<AuthResponse>(rawResponse);

            // Se JSON vier quebrado ou inválido
            if (response == null)
            {
                statusText.text = "Erro ao processar a resposta da API.";

                if (loadingPanel != null)
                    loadingPanel.SetActive(false);

                yield break;
            }

            // Se a API respondeu, mas marcou success = false
            if (!response.success)
            {
                statusText.text = response.message ?? "Usuário não autorizado.";

                if (loadingPanel != null)
                    loadingPanel.SetActive(false);

                yield break;
            }

            // Verifica is_authorized
            if (!response.is_authorized)
            {
                statusText.text = $"DN encontrado ({response.dn}) mas não autorizado.";

                if (loadingPanel != null)
                    loadingPanel.SetActive(false);

                yield break;
            }

            // ---- Autorização OK ----
            LocalAuthData data = new LocalAuthData
            {
                isAuthorized = true,
                dn = response.dn,
                authorizedVersion = response.authorized_version
            };

            // Saved before OnAuthorized fires so handlers see IsAlreadyAuthorized true; a failed
            // write goes to the catch and keeps the form open.
            File.WriteAllText(localAuthFile, JsonUtility.ToJson(data));

            if (formPanel != null) formPanel.SetActive(false); // Fecha o form

            statusText.text = $"Liberado! DN: {response.dn} Versão: {response.authorized_version}";

            // Dispara evento para abrir o pop-up da seção
            OnAuthorized?.Invoke();
        }
        catch (Exception ex)
        {
            // Caso JSON esteja quebrado por extensões
            statusText.text = "Erro ao processar a resposta da API.";
            Debug.LogError(ex);

            if (loadingPanel != null)
                loadingPanel.SetActive(false);

            yield break;
        }

        // final do try/catch do parse

        // Esconder loading de sucesso
        if (loadingPanel != null)
        {
            // Only the success path reaches here; every failure path hides the panel before its
            // yield break.
            loadingPanel.SetActive(false);
        }
    } // Fim do QueryApi
} // Fim da classe AuthorizationManager
