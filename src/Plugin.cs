/*
 * BepInEx entry point. On load it binds config, registers each Harmony patch class separately,
 * sets up Pillager and Evoker network events, and hooks scene unloads to clear per-level caches.
 * Failures in patching, network setup or cleanup are logged and contained so the remaining steps
 * still run.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine.SceneManagement;

namespace Illagers;

[BepInPlugin(Guid, "Illagers", "0.1.0")]
[BepInDependency("REPOLib")]
[BepInProcess("REPO.exe")]
public sealed class Plugin : BaseUnityPlugin
{
    public const string Guid = "com.garbebex.illagers";

    internal static ManualLogSource Log = null!;
    internal static ConfigEntry<bool> DebugLogging = null!;
    private Harmony? _harmony;

    private void Awake()
    {
        // Assigned first so the config, patching and network steps that follow can log.
        Log = Logger;
        DebugLogging = Config.Bind(
            "Illagers",
            "DebugLogging",
            false,
            "Print debug logs (state transitions, attack sequencing, hit resolution) for the Illagers mobs. Off by default; turn on when testing in-game.");
        IllagerConfig.Init(Config);

        _harmony = new Harmony(Guid);
        PatchAllIsolated();

        try
        {
            // A failure here is logged as an error and loading continues; the mob then runs
            // without multiplayer sync.
            PillagerNetwork.Init();
        }
        catch (Exception ex)
        {
            Log.LogError($"[Pillager] 网络事件初始化失败，掠夺者将不会联机同步（本地仍可运行）：{ex}");
        }

        try
        {
            EvokerNetwork.Init();
        }
        catch (Exception ex)
        {
            Log.LogError($"[Evoker] 网络事件初始化失败，地刺将不会联机同步（本地仍可运行）：{ex}");
        }
        SceneManager.sceneUnloaded += OnSceneUnloaded;

        Log.LogInfo("Illagers plugin loaded (Vindicator + Pillager + Evoker/Vex).");
        Log.LogInfo($"[Illagers] 配置：{IllagerConfig.Preview()}");
        Log.LogInfo($"[Pillager] 配表：{PillagerTuning.RhythmPreview()}");
        Log.LogInfo($"[Evoker]   配表：{EvokerTuning.Preview()}");
        Log.LogInfo($"[Vex]      配表：{VexTuning.Preview()}");
    }

    private void PatchAllIsolated()
    {
        var types = AccessTools.GetTypesFromAssembly(Assembly.GetExecutingAssembly());
        var failed = 0;
        for (var i = 0; i < types.Length; i++)
        {
            try
            {
                // Patching class by class means one broken patch class is lost on its own, without
                // aborting the rest.
                _harmony!.CreateClassProcessor(types[i]).Patch();
            }
            catch (Exception ex)
            {
                failed++;
                Log.LogError($"[Illagers] 补丁类 `{types[i].FullName}` 注册失败（只降级这一条）：{ex.Message}");
            }
        }

        if (failed > 0)
            Log.LogWarning($"[Illagers] 有 {failed} 条补丁类注册失败，其余补丁照常生效。");
    }

    private void OnDestroy()
    {
        SceneManager.sceneUnloaded -= OnSceneUnloaded;
        // Caches are also cleared when the plugin is destroyed, not only when a scene unloads.
        ClearLevelCaches("卸载");
    }

    private static void OnSceneUnloaded(Scene scene)
    {
        ClearLevelCaches("场景卸载");
    }

    private static void ClearLevelCaches(string phase)
    {
        // Each clear is wrapped separately so one that throws does not skip the others.
        try { PillagerNetwork.ClearLevel(); }
        catch (Exception ex) { Log?.LogWarning($"[Pillager] {phase}清理时出错（不影响游戏退出）：{ex.Message}"); }

        try { EvokerNetwork.ClearLevel(); }
        catch (Exception ex) { Log?.LogWarning($"[Evoker] {phase}清理时出错（不影响游戏退出）：{ex.Message}"); }

        try { EvokerSummons.ClearLevel(); }
        catch (Exception ex) { Log?.LogWarning($"[Evoker] {phase}召唤登记清理时出错（不影响游戏退出）：{ex.Message}"); }
    }

    internal static void Debug(string message)
    {
        // Output stays off unless the DebugLogging entry is true; the null check covers calls made
        // before Awake binds it.
        if (DebugLogging != null && DebugLogging.Value)
            Log?.LogInfo(message);
    }
}
