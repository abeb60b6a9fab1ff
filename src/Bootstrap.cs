/*
 * Sets up a new run when the game starts and keeps itself and a PersistentData instance alive
 * across scene loads. Unless bootstraps are disabled, Awake resets the run state, builds a single
 * party member with a random job, a starting skill and full HP/MP, and stores it in
 * ExpeditionState. It then either loads the slay map directly or starts the generated bar through
 * GameFlowController. A sceneLoaded handler, registered before any load begins, waits for the
 * first Field or SlayMapScene load and opens the field menu on that member's Jobs page.
 */
using System.Collections;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

public class Bootstrap : MonoBehaviour
{
    [Tooltip("Drag your PersistentData prefab here")]
    public GameObject persistentDataPrefab;

    void Awake()
    {
        DontDestroyOnLoad(this.gameObject);

        // With bootstraps disabled only the persistent data is created; no party is built and no
        // scene handler is registered, so the field menu is never opened automatically.
        if (BootstrapSettings.DisableBootstraps)
        {
            DontDestroyOnLoad(Instantiate(persistentDataPrefab));
            return;
        }

        // Subscribing before either scene load below is started ensures the first Field or
        // SlayMapScene load is seen.
        SceneManager.sceneLoaded += OnSceneLoaded;

        DontDestroyOnLoad(Instantiate(persistentDataPrefab));

        // Reset ExpeditionState
        if (ExpeditionState.Instance != null)
            ExpeditionState.Instance.ResetRunState();

        // === Prologue: Hard-coded debugging job-learn ===
        var start = new System.Collections.Generic.List<JobJson>(GameDatabase.Instance.GetAll<JobJson>());

        // The job comes from the dedicated Job RNG stream over every job in the database.
        JobJson selectedJob = start[ExpeditionRNG.NextInt(ExpeditionRNG.RNGType.Job, 0, start.Count)];

        var partyMember = PartyMemberGenerator.CreatePartyMemberWithDefaultStats(
                selectedJob.id
            );

        // Job points start 5 below the level-3 threshold, and the level is recomputed from those
        // points rather than assigned. If the threshold were 100, jobPoints would be 95 and
        // jobLevel whatever GetJlvlForJp returns for 95.
        int jpLevel3 = LuaLevelingRules.GetJpForLevel(partyMember, 3);
        partyMember.currentJob.jobPoints = jpLevel3 - 5;
        partyMember.currentJob.jobLevel = LuaLevelingRules.GetJlvlForJp(partyMember, partyMember.currentJob.jobPoints);

        string defaultSigil = selectedJob
        .GetRandomSigils(
            partyMember,
            1,
            (string id) =>
            {
                // The filter rejects an id if either its passive or its action definition has
                // disableLearnStart set; ids with neither definition pass.
                var p = GameDatabase.Instance.GetPassive(id);
                if (p != null && p.Json.disableLearnStart) return false; // 禁用
                var act = GameDatabase.Instance.GetAction(id);
                if (act != null && act.Json.disableLearnStart) return false; // 禁用
                return true; // 允许
            }
        )
        .FirstOrDefault();

        // 兜底：万一抽不到可学习技能
        if (!string.IsNullOrEmpty(defaultSigil))
        {
            if (GameDatabase.Instance.GetPassive(defaultSigil) != null)
            {
                partyMember.LearnPassive(defaultSigil);
            }
            else if (GameDatabase.Instance.GetAction(defaultSigil) != null)
            {
                partyMember.LearnActive(defaultSigil);
            }
            // 没有也没关系，这里什么都不做
        }


        // Stats are initialized and innate passives granted before final stats are read, so the HP
        // and MP below include their bonuses.
        partyMember.InitializeStats();

        InnatePassiveUtils.GrantInnatePassives(partyMember);

        float maxHPValue = partyMember.GetFinalStat("maxhp"); //Final HP after job bonus calculations
        float maxMPValue = partyMember.GetFinalStat("maxmp");

        int calcMaxHP = Mathf.FloorToInt(maxHPValue);
        int calcMaxMP = Mathf.FloorToInt(maxMPValue);

        partyMember.CurrHP = calcMaxHP;
        partyMember.CurrMP = calcMaxMP;

        ExpeditionState.Instance.party = new Party { PartyMembers = new System.Collections.Generic.List<PartyMember>() };
        // TotalJpAwarded is seeded with the member's starting job points.
        ExpeditionState.Instance.TotalJpAwarded = partyMember.currentJob.jobPoints;

        ExpeditionState.Instance.AddPartyMember(partyMember);
        ExpeditionState.Instance.SyncJobsAcrossParty();
        // === End prototype ===

        if (BootstrapSettings.LaunchSlayMap)
        {
            ProfileService.NotifyRunStarted();
            // The flag is cleared so that only one bootstrap launches the slay map.
            BootstrapSettings.LaunchSlayMap = false;
            SceneManager.LoadScene("SlayMapScene");
        }
        else
        {
            StartCoroutine(LoadGeneratedBarAsync());
        }
    }

    [Tooltip("Size of generated map")]
    public int mapWidth = 16;
    [Tooltip("Size of generated map")]
    public int mapHeight = 16;

    IEnumerator LoadGeneratedBarAsync()
    {
        var op = GameFlowController.Instance.BeginEnterGeneratedBar(mapWidth, mapHeight);
        // The coroutine waits for the scene load and then for FieldSceneLoader to report ready.
        op.allowSceneActivation = true;
        while (!op.isDone) yield return null;

        // Bootstrap 只需要「Field 可启动」就算完成
        while (FieldSceneLoader.Instance == null || !FieldSceneLoader.Instance.IsReady) yield return null;

        // Bootstrap 到此结束；菜单逻辑迁到 OnSceneLoaded()
    }

    void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        if (scene.name != "Field" && scene.name != "SlayMapScene") return;

        // Unsubscribing on the first matching scene means the menu is opened only once per
        // bootstrap.
        SceneManager.sceneLoaded -= OnSceneLoaded; // 只触发一次
        StartCoroutine(OpenFieldMenuWhenReady());
    }

    IEnumerator OpenFieldMenuWhenReady()
    {
        // The member is captured before waiting, so it is the first party member at scene load.
        var member = ExpeditionState.Instance?.party?.PartyMembers?.FirstOrDefault();

        // 等到 FieldMenu.Instance 或 FindObjectOfType 能拿到（FieldSceneLoader 可能晚一帧 Ready）
        FieldMenu menu = null;
        while (menu == null)
        {
            // The loop yields at least once even when the menu is found immediately.
            menu = FieldMenu.Instance ?? FindObjectOfType<FieldMenu>(true); // 包含未激活对象
            yield return null;
        }

        if (FieldMenu.Instance == null) FieldMenu.Instance = menu; // 让单例立刻可用
        menu.Open();                                               // 走和 HotkeyManager 一样的入口

        // 等登记帧（FieldMenu/HotkeyManager 的 OnEnable里可能有延迟初始化）
        yield return null;

        // With an empty party the menu stays open on its default page, but the run-start tutorial
        // still fires.
        if (member != null)
        {
            // 选中成员 & 跳到 Job 页
            menu.EmulateClickPartyMember(member);
            menu.OnMenuStateRequested(FieldMenu.FieldMenuState.Jobs, true);
        }

        TutorialTips.OnRunStartMenu();
    }
}
