/*
 * Holds the Evoker's summon and drop assets in static fields and records, per level, which Vexes
 * each caster has summoned. SetVexAssets and SetTotemPrefab must run first. Until they do,
 * SummonBatch warns and returns 0, and TryDropTotem returns false. SummonBatch spawns Vexes at the
 * given points and files them under the summoner, starting a fresh list when the spawn generation
 * changes. TryDropTotem rolls the configured chance on the host. ClearLevel empties the registry
 * between levels.
 */
using System.Collections.Generic;
using REPOLib.Modules;
using UnityEngine;

namespace Illagers
{
    /// <summary>
    /// 唤魔者的召唤与掉落：恼鬼与不死图腾的资产、网络 Prefab 注册，以及本关的召唤登记。
    ///
    /// 恼鬼只单独注册网络 Prefab，**不**进自然刷怪池；召唤走 REPOLib 的 Enemies.SpawnEnemy。
    /// 图腾只在主机 / 单机掉落，走 NetworkPrefabs 生成。
    /// </summary>
    internal static class EvokerSummons
    {
        /// <summary>
        /// Null until SetVexAssets receives a non-null pair; SummonBatch treats null as not ready.
        /// </summary>
        private static EnemySetup _vexSetup;
        private static GameObject _vexPrefab;
        private static GameObject _totemPrefab;
        /// <summary>
        /// One string serves both registering and spawning the totem, so the two always match.
        /// </summary>
        private static string _totemPrefabId;

        // 本关召唤登记：key = 施法者，value = 该施法者当前代次召出的恼鬼。换关时 ClearLevel 清空。
        private static readonly Dictionary<EnemyParent, SummonRecord> _summons = new Dictionary<EnemyParent, SummonRecord>();

        /// <summary>
        /// Within one generation Vexes only grows, except for entries dropped once Unity reports
        /// them destroyed.
        /// </summary>
        private sealed class SummonRecord
        {
            public int SpawnGeneration;
            public readonly List<EnemyParent> Vexes = new List<EnemyParent>();
        }

        internal static void SetVexAssets(EnemySetup setup, GameObject prefab)
        {
            if (setup == null || prefab == null) return;
            // The setup is replaced on every call, even when the prefab repeats, so the last setup
            // handed over is the one summoned.
            _vexSetup = setup;
            // Every Evoker hands over the same assets; the prefab is registered once.
            if (ReferenceEquals(_vexPrefab, prefab)) return;
            _vexPrefab = prefab;
            NetworkPrefabs.RegisterNetworkPrefab("Enemies/" + prefab.name, prefab);
            Plugin.Log?.LogInfo($"[Evoker] 恼鬼已单独注册网络 Prefab「{prefab.name}」（不进自然刷怪池）。");
        }

        internal static void SetTotemPrefab(GameObject prefab)
        {
            if (prefab == null || ReferenceEquals(_totemPrefab, prefab)) return;
            _totemPrefab = prefab;
            _totemPrefabId = "Items/" + prefab.name;
            NetworkPrefabs.RegisterNetworkPrefab(_totemPrefabId, prefab);
            Plugin.Log?.LogInfo($"[Evoker] 不死图腾已注册网络 Prefab「{_totemPrefabId}」。");
        }

        /// <summary>
        /// 在召唤点上（按顺序循环）召出 count 只恼鬼并登记到施法者名下，返回实际召出的只数。
        /// </summary>
        internal static int SummonBatch(EnemyParent summoner, Transform[] points, int count, int spawnGeneration)
        {
            if (_vexSetup == null)
            {
                Plugin.Log?.LogWarning("[Evoker] 召唤失败：恼鬼配置尚未交给 EvokerSummons。");
                return 0;
            }
            if (summoner == null || points == null || points.Length == 0 || count <= 0) return 0;

            // The first summon by a caster creates its record, stamped with the current
            // generation.
            if (!_summons.TryGetValue(summoner, out SummonRecord record))
            {
                record = new SummonRecord { SpawnGeneration = spawnGeneration };
                _summons[summoner] = record;
            }
            // A new spawn generation means the summoner came back; the Vexes of its last life are forgotten.
            if (record.SpawnGeneration != spawnGeneration)
            {
                record.SpawnGeneration = spawnGeneration;
                record.Vexes.Clear();
            }
            // Unity's equality makes destroyed parents compare as null, so despawned and destroyed
            // Vexes leave the list here.
            record.Vexes.RemoveAll(v => v == null);

            int spawnedCount = 0;
            for (int i = 0; i < count; i++)
            {
                // Points are used in turn: count 5 with 3 points spawns at points 0, 1, 2, 0, 1. A
                // null point skips that slot rather than moving on to the next point.
                Transform point = points[i % points.Length];
                if (point == null) continue;
                // A null result, or null entries within it, are skipped, so the return can fall
                // below count. A call that gives several parents counts each one.
                List<EnemyParent> spawned = Enemies.SpawnEnemy(_vexSetup, point.position, point.rotation, false);
                if (spawned == null) continue;
                foreach (EnemyParent vex in spawned)
                {
                    if (vex == null) continue;
                    record.Vexes.Add(vex);
                    spawnedCount++;
                }
            }

            Plugin.Debug($"[Evoker] 召唤批次：{spawnedCount}/{count} 只恼鬼（代次 {spawnGeneration}，名下登记 {record.Vexes.Count} 只）");
            return spawnedCount;
        }

        /// <summary>
        /// 死亡掉落掷签（仅主机 / 单机）：命中 TotemDropChance 就在唤魔者尸体处生成图腾。
        /// </summary>
        internal static bool TryDropTotem(EnemyParent evoker)
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return false;
            if (evoker == null || _totemPrefab == null) return false;
            // Passes when Random.value is below the chance: 0.2 drops about one death in five, and
            // 0 never drops.
            if (!(Random.value < IllagerConfig.TotemDropChance.Value)) return false;

            // The Enemy child is the part that moves; the EnemyParent stays where it spawned.
            Transform body = evoker.Enemy != null ? evoker.Enemy.transform : evoker.transform;
            // Lifted 0.5 m above the moving body's origin.
            Vector3 position = body.position + Vector3.up * 0.5f;
            GameObject totem = NetworkPrefabs.SpawnNetworkPrefab(_totemPrefabId, position, Quaternion.identity);
            if (totem == null)
            {
                Plugin.Log?.LogWarning("[Evoker] 图腾掉落失败：网络 Prefab 生成返回空。");
                return false;
            }
            Plugin.Debug($"[Evoker] 不死图腾掉落于 ({position.x:F1},{position.y:F1},{position.z:F1})。");
            return true;
        }

        internal static void ClearLevel()
        {
            // Only the summon registry is cleared; registered prefabs and the Vex setup stay for
            // later levels.
            _summons.Clear();
        }
    }
}
