/*
 * Shows a loading screen while a scene loads asynchronously, and switches background music for
 * known target scenes. OnEnter runs OnInit on first show to find the child widgets and subscribe
 * to network game-state events. LoadNextScene then starts the load and a coroutine that mirrors
 * progress. A Ready state from the network forces activation and closes the panel.
 */
using System.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class MutipleLoadPanel : BasePanel
{
    private GameFacade gameFacade;
    private Slider loadingSlider;
    private Text progressText;
    private Text loadingScene;

    private AsyncOperation asyncLoad;
    void OnInit()
    {
        // Widgets are found by child position: 1 is the slider, 2 the progress text and 3 the
        // scene-name text, so reordering the hierarchy breaks these lookups.
        loadingSlider = transform.GetChild(1).GetComponent<Slider>();
        progressText = transform.GetChild(2).GetComponent<Text>();
        loadingScene = transform.GetChild(3).GetComponent<Text>();
        gameFacade = GameFacade.Instance;
        // This subscription happens once, because OnInit only runs while loadingSlider is still
        // null.
        NetworkMgr.Instance.OnGameStateTrigger += OnGameStateTrigger;
    }

    void OnGameStateTrigger(int clientId, GameState gameState)
    {
        if (gameState == GameState.Ready)
        {
            // A Ready event from any client completes the screen at once, even if progress is
            // still below 0.9.
            asyncLoad.allowSceneActivation = true;
            loadingSlider.value = 1.0f;
            progressText.text = $"加载进度：100%";
            uiMgr.PopPanel(UIPanelType.MutipleLoad);
        }
    }
    public override void OnEnter()
    {
        base.OnEnter();
        // The first entry initialises the panel; later entries only reset the display.
        if (loadingSlider == null)
        {
            OnInit();
        }
        loadingSlider.value = 0;
        progressText.text = $"加载进度：0%";
    }

    public void LoadNextScene(string sceneName)
    {
        asyncLoad = SceneManager.LoadSceneAsync(sceneName, LoadSceneMode.Single);
        // Holding activation lets the panel show progress, and Unity keeps progress at 0.9 until
        // activation is allowed.
        asyncLoad.allowSceneActivation = false;
        // Only "Main" and "Menu" change the music and display name; any other scene name is shown
        // as given.
        switch (sceneName)
        {
            case "Main":
                sceneName = "战场";
                gameFacade.GetComponent<AudioSource>().Stop();
                gameFacade.GetComponent<AudioSource>().clip = Resources.Load<AudioClip>("AudioClip/战斗bgm(小提琴1)");
                gameFacade.GetComponent<AudioSource>().Play();
                break;
            case "Menu":
                sceneName = "大厅";
                gameFacade.GetComponent<AudioSource>().Stop();
                gameFacade.GetComponent<AudioSource>().clip = Resources.Load<AudioClip>("AudioClip/开场剧情bgm");
                gameFacade.GetComponent<AudioSource>().Play();
                break;
        }
        loadingScene.text = "正在进入：“" + sceneName + "”";
        StartCoroutine(UpdateLoadingProgress());
    }

    private IEnumerator UpdateLoadingProgress()
    {
        while (!asyncLoad.isDone)
        {
            float progress = asyncLoad.progress;
            loadingSlider.value = progress;
            Debug.Log($"加载进度：{progress * 100}%");
            // P0 formats the 0–1 fraction as a whole percent, so 0.45 shows as 45%.
            progressText.text = $"加载进度：{progress:P0}";
            if (progress >= 0.9f)
            {
                // Releasing activation at the 0.9 pause lets the load reach isDone and end the
                // loop.
                asyncLoad.allowSceneActivation = true;
            }
            yield return null;
        }
        yield return new WaitForEndOfFrame();
    }
}
