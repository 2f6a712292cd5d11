/*
 * Shows progress while a scene loads asynchronously. The first OnEnter caches the slider and
 * texts. LoadNextScene starts the load with activation held back, then swaps the music and display
 * name for known scenes. A coroutine mirrors the load's progress until it is done, then pops this
 * panel.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class LoadPanel : BasePanel
{
    private GameFacade gameFacade;
    private Slider loadingSlider;          // 加载进度条
    private Text progressText;             // 用于显示加载百分比的文本
    private Text loadingScene;             // 用于显示加载的是哪个场景
    private AsyncOperation asyncLoad;      // 异步加载操作

    private void OnInit()
    {
        loadingSlider = this.transform.GetChild(1).GetComponent<Slider>();
        progressText = this.transform.GetChild(2).GetComponent<Text>();
        loadingScene = this.transform.GetChild(3).GetComponent<Text>();
        gameFacade = GameFacade.Instance;
        // The subscribed handler does nothing.
        NetworkMgr.Instance.OnGameStateTrigger += OnGameStateTrigger;
    }
    private void OnGameStateTrigger(int clientId, GameState gameState)
    {
        
    }
    public override void OnEnter()
    {
        base.OnEnter();
        // A null slider means the first entry, so the lookups run once.
        if (loadingSlider == null)
        {
            OnInit();
        }
        // 初始化进度条和文本
        loadingSlider.value = 0f;
        progressText.text = "加载进度：0%";
    }

    public void LoadNextScene(string sceneName)
    {
        // 开始异步加载场景
        asyncLoad = SceneManager.LoadSceneAsync(sceneName);
        asyncLoad.allowSceneActivation = false;  // 控制场景激活，使用进度条展示完后才切换场景
        // Only Main and Menu get a display name and new music; other names are shown as passed in.
        switch (sceneName)
        {
            case "Main":
                sceneName = "战场";
                gameFacade.GetComponent<AudioSource>().Stop();
                gameFacade.GetComponent<AudioSource>().clip =Resources.Load<AudioClip>("AudioClip/战斗bgm(小提琴1)");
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
        // 启动协程更新加载进度
        StartCoroutine(UpdateLoadingProgress());
    }

    // 更新加载进度条的协程
    IEnumerator UpdateLoadingProgress()
    {
        // With activation held, progress stops at 0.9 and isDone stays false, so activation must
        // be allowed at that point or the loop never ends.
        while (!asyncLoad.isDone)
        {
            // asyncLoad.progress 的范围是 0 到 0.9
            float progress = asyncLoad.progress;

            // 更新进度条的值
            loadingSlider.value = progress;
            Debug.Log("加载进度：" + (progress * 100).ToString() + "%");
            // 更新加载进度文本
            progressText.text = "加载进度：" + progress.ToString("P0");

            // 当进度条达到90%时，允许切换场景
            if (progress >= 0.9f)
            {
                asyncLoad.allowSceneActivation = true;
            }
            yield return null;
        }

        // 确保进度条达到100%
        loadingSlider.value = 1f;
        progressText.text = "加载进度：100%";

        // 等待一帧结束
        yield return new WaitForEndOfFrame();
        uiMgr.PopPanel(UIPanelType.Load);
    }
}
