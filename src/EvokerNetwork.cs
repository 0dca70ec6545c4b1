/*
 * Synchronises evoker fang spawns across the network. The authority packs a batch of fang shots
 * into a flat object array and raises it to every peer through a REPOLib NetworkedEvent. Each
 * receiver checks the sender, the level generation, the header and every per-fang field, and
 * ignores duplicate batches by a composite key. It then instantiates the fang prefab once per
 * valid shot and configures it. All state is static and shared: the prefab set by SetFangPrefab,
 * the live-fang list, the finished-batch dictionary, a reused parse list and the warn-once flags;
 * Init must run before any batch can be raised, and ClearLevel resets the state between levels.
 */
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;

namespace Illagers
{
    internal static class EvokerNetwork
    {
        // 单批次根数上限（协议硬限制），收到更大的批次视为异常包直接丢弃。
        private const int MaxFangsPerBatch = 64;

        // 单批坐标绝对上限（米）。超限的坐标视为异常包，本批作废。
        private const float MaxAbsCoordinate = 100000f;
        // 轮内最大延迟上限（秒）。超过即视为异常包，本批丢弃。
        private const float MaxFangDelay = 10f;
        // 已结算批次索引的保留窗口（秒）与上限：过期清掉的同时，再按体积批量修剪。
        private const float FinishedBatchMemory = 20f;
        /// <summary>
        /// Pruning runs only when the count goes above this cap. It first removes entries older
        /// than FinishedBatchMemory, then trims the oldest remaining entries until the count is
        /// back at the cap.
        /// </summary>
        private const int FinishedBatchCap = 128;

        /// <summary>
        /// Null until Init runs; an EventCode of 0 is treated as a failed registration, and
        /// RaiseFangBatch then refuses to send.
        /// </summary>
        private static NetworkedEvent _fangEvent;
        /// <summary>
        /// Set before registration is attempted, so a failed registration is not retried by a later
        /// Init call.
        /// </summary>
        private static bool _inited;

        // 地刺 Prefab，由 SetFangPrefab 设置。
        private static GameObject _fangPrefab;

        // 只报一次的缺失告警（每关 ClearLevel 复位）。
        private static bool _warnedNoPrefab;
        private static bool _warnedBadPayload;
        private static bool _warnedNotInited;
        private static bool _warnedNoIdentity;
        /// <summary>
        /// Shared by two cases, the missing EvokerFang component and an exception thrown during
        /// spawning, so only the first of the two is logged in a level.
        /// </summary>
        private static bool _warnedNoComponent;
        private static bool _warnedTooMany;

        // 当前存活的地刺，ClearLevel 时一并销毁。
        // 已被销毁的组件在 Unity 重载的 == null 下判为 null，清理时跳过。
        private static readonly List<EvokerFang> _activeFangs = new List<EvokerFang>();

        // 已处理批次索引：key = (关卡序号, 施法者身份, 生成代次, 施法批次号)，value = 登记时刻
        // （Time.time）。重复到达的同一批次直接忽略。
        private static readonly Dictionary<string, float> _finished = new Dictionary<string, float>();

        // 批量修剪时给键排序用的常驻暂存。
        private static readonly List<string> _scratchKeys = new List<string>();

        internal static void Init()
        {
            // Makes Init idempotent, so repeated calls never register a second event.
            if (_inited)
            {
                return;
            }

            _inited = true;
            _fangEvent = new NetworkedEvent("Illagers.Evoker.FangBatch", OnFangBatch);
            // On failure the game still runs locally, but RaiseFangBatch will drop every batch
            // because the event code stays 0.
            if (_fangEvent.EventCode == 0)
            {
                Plugin.Log?.LogError("[Evoker] 网络事件注册失败（事件码为 0）：地刺不会联机同步，本地仍可运行。");
            }
            else
            {
                Plugin.Log?.LogInfo("[Evoker] 网络事件已注册：Illagers.Evoker.FangBatch(code=" + _fangEvent.EventCode.ToString() + ")");
            }
        }

        internal static void SetFangPrefab(GameObject fangPrefab)
        {
            // A null argument is ignored, so an already assigned prefab is never cleared this way.
            if (fangPrefab == null)
            {
                return;
            }

            // Logs only when the reference actually changes, so repeated calls with the same
            // prefab stay silent.
            bool changed = !ReferenceEquals(_fangPrefab, fangPrefab);
            _fangPrefab = fangPrefab;
            if (changed)
            {
                Plugin.Log?.LogInfo("[Evoker] 资源就绪：地刺 Prefab = " + fangPrefab.name);
            }
        }

        /// <summary>
        /// Returns true only when the event was raised. Nothing spawns here: RaiseAll delivers the
        /// batch back to the sender too, so every peer, the master included, spawns its fangs in
        /// OnFangBatch.
        /// </summary>
        internal static bool RaiseFangBatch(int casterViewId, int casterOwnerTag, int spawnGeneration, int castSequence, IList<EvokerFangShot> shots)
        {
            if (!IsAuthority())
            {
                return false;
            }

            if (shots == null || shots.Count == 0)
            {
                return false;
            }

            if (shots.Count > MaxFangsPerBatch)
            {
                WarnOnce(
                    ref _warnedTooMany,
                    "[Evoker] 地刺批次被丢弃：根数超过上限（" + MaxFangsPerBatch + "），疑似载荷或阵型计算异常。");
                return false;
            }

            // The identity is the view id when it is positive, otherwise the owner tag. For
            // example, view id 0 with owner tag 1000003 gives 1000003; if both are 0 or below, the
            // batch cannot be keyed and is dropped.
            int identity = IdentityOf(casterViewId, casterOwnerTag);
            if (identity <= 0)
            {
                WarnOnce(
                    ref _warnedNoIdentity,
                    "[Evoker] 地刺批次被丢弃：施法者拿不到 PhotonView.ViewID，也算不出本地合成标识（本批作废）。");
                return false;
            }

            if (_fangEvent == null || _fangEvent.EventCode == 0)
            {
                WarnOnce(ref _warnedNotInited, "[Evoker] 地刺批次被丢弃：网络事件尚未就绪（Init 未成功）。");
                return false;
            }

            int fangCount = shots.Count;
            // The array is sized by ExpectedLength, and the receiver requires an exact length
            // match. Field j of fang i sits at HeaderCount + i * FieldsPerFang + j.
            object[] payload = new object[EvokerFangPayload.ExpectedLength(fangCount)];
            // Stamps the current level so that receivers discard packets that arrive after a level
            // change.
            payload[EvokerFangPayload.IdxLevelGeneration] = LevelGeneration();
            payload[EvokerFangPayload.IdxCasterViewId] = casterViewId;
            payload[EvokerFangPayload.IdxCasterOwnerTag] = casterOwnerTag;
            payload[EvokerFangPayload.IdxSpawnGeneration] = spawnGeneration;
            payload[EvokerFangPayload.IdxCastSequence] = castSequence;
            payload[EvokerFangPayload.IdxFangCount] = fangCount;
            for (int i = 0; i < fangCount; i++)
            {
                EvokerFangShot shot = shots[i];
                int baseIndex = EvokerFangPayload.HeaderCount + i * EvokerFangPayload.FieldsPerFang;
                // The receiver discards the whole batch if any delay or yaw is non-finite, so
                // those are replaced with 0 here. Positions go out unchanged because the receiver
                // skips a non-finite point on its own. A finite delay outside 0 to MaxFangDelay is
                // also sent unchanged, and receivers then discard the whole batch.
                payload[baseIndex + EvokerFangPayload.FangDelay] = IsFinite(shot.Delay) ? shot.Delay : 0f;
                payload[baseIndex + EvokerFangPayload.FangX] = shot.Position.x;
                payload[baseIndex + EvokerFangPayload.FangY] = shot.Position.y;
                payload[baseIndex + EvokerFangPayload.FangZ] = shot.Position.z;
                payload[baseIndex + EvokerFangPayload.FangYaw] = IsFinite(shot.Yaw) ? shot.Yaw : 0f;
            }

            // Sent reliably so that no peer misses a batch. RaiseAll includes the sender itself.
            _fangEvent.RaiseEvent(payload, NetworkingEvents.RaiseAll, SendOptions.SendReliable);
            return true;
        }

        /// <summary>
        /// Destroys the live fangs, empties the dedup and parse caches and resets EvokerFang's own
        /// level state. It also re-arms every warn-once flag, so each warning can be logged again
        /// in the next level.
        /// </summary>
        internal static void ClearLevel()
        {
            for (int i = 0; i < _activeFangs.Count; i++)
            {
                EvokerFang fang = _activeFangs[i];
                if (fang != null)
                {
                    UnityEngine.Object.Destroy(fang.gameObject);
                }
            }

            _activeFangs.Clear();
            _finished.Clear();
            _parsedShots.Clear();
            EvokerFang.ClearLevelState();
            _warnedNoPrefab = false;
            _warnedBadPayload = false;
            _warnedNotInited = false;
            _warnedNoIdentity = false;
            _warnedNoComponent = false;
            _warnedTooMany = false;
            Plugin.Debug("[Evoker] ClearLevel：已清理活跃地刺与批次缓存。");
        }

        /// <summary>
        /// Checks run from cheapest to most specific: sender, header shape, level, sequence, count
        /// and length, identity, duplicate, prefab, and finally the per-fang values. Only a batch
        /// that passes all of them is marked finished and spawned.
        /// </summary>
        private static void OnFangBatch(EventData data)
        {
            if (!IsFromAuthority(data))
            {
                return;
            }

            // The header-length check comes first so that the header indices below are within
            // bounds.
            object[] payload = data.CustomData as object[];
            if (payload == null || payload.Length < EvokerFangPayload.HeaderCount)
            {
                WarnOnce(ref _warnedBadPayload, "[Evoker] 丢弃字段数不符的地刺批次包（协议不一致？）。");
                return;
            }

            int levelGen, casterViewId, casterOwnerTag, spawnGeneration, castSequence, fangCount;
            if (!TryInt(payload[EvokerFangPayload.IdxLevelGeneration], out levelGen)
                || !TryInt(payload[EvokerFangPayload.IdxCasterViewId], out casterViewId)
                || !TryInt(payload[EvokerFangPayload.IdxCasterOwnerTag], out casterOwnerTag)
                || !TryInt(payload[EvokerFangPayload.IdxSpawnGeneration], out spawnGeneration)
                || !TryInt(payload[EvokerFangPayload.IdxCastSequence], out castSequence))
            {
                // A header field of an unsupported boxed type drops the packet silently, without a
                // warning.
                return;
            }

            // 旧关卡迟到的包：忽略，不占序号、不影响任何状态。
            if (levelGen != LevelGeneration())
            {
                return;
            }

            if (castSequence <= 0)
            {
                return;
            }

            // The exact length match ensures the per-fang reads in TryParseShots cannot run past
            // the array.
            if (!TryInt(payload[EvokerFangPayload.IdxFangCount], out fangCount) || fangCount <= 0 || fangCount > MaxFangsPerBatch || payload.Length != EvokerFangPayload.ExpectedLength(fangCount))
            {
                WarnOnce(ref _warnedBadPayload, "[Evoker] 丢弃根数非法 / 长度不符的地刺批次包（协议不一致？）。");
                return;
            }

            int identity = IdentityOf(casterViewId, casterOwnerTag);
            if (identity <= 0)
            {
                return;
            }

            // For example, level 3, identity 1207, spawn generation 2 and cast 5 give the key
            // "3:1207:2:5".
            string key = KeyOf(levelGen, identity, spawnGeneration, castSequence);
            if (_finished.ContainsKey(key))
            {
                return;
            }

            // This check comes before MarkFinished, so a batch dropped for a missing prefab is not
            // recorded; a later copy of the same batch can still spawn once the prefab is set.
            if (_fangPrefab == null)
            {
                WarnOnce(
                    ref _warnedNoPrefab,
                    "[Evoker] 收到地刺批次但地刺 Prefab 尚未就绪，本批被丢弃。请检查 G5：EvokerBehaviour 的 FangPrefab 是否已拖引用。");
                return;
            }

            // A batch that fails parsing is likewise not recorded as finished.
            if (!TryParseShots(payload, fangCount))
            {
                return; // 含非法的坐标 / 延迟 / 偏航：本批作废
            }

            bool authority = IsAuthority();
            // Non-authority peers pass -1, which the ResolveEnemyIndex comment ties to no damage
            // being settled.
            int enemyIndex = authority ? ResolveEnemyIndex(casterViewId, casterOwnerTag) : -1;
            // Marked before spawning, so a failure partway through still stops a duplicate copy
            // from spawning the batch again.
            MarkFinished(key);

            int spawned = 0;
            int skipped = 0;
            int shotIndex = 0;
            while (shotIndex < _parsedShots.Count)
            {
                Vector3 pos = _parsedShots[shotIndex].Position;
                float yaw = _parsedShots[shotIndex].Yaw;
                float delay = _parsedShots[shotIndex].Delay;
                // 非有限坐标的点跳过。
                if (!IsFinite(pos.x) || !IsFinite(pos.y) || !IsFinite(pos.z))
                {
                    skipped++;
                    shotIndex++;
                    continue;
                }

                GameObject go = null;
                try
                {
                    // The yaw becomes a rotation around the vertical axis only.
                    go = UnityEngine.Object.Instantiate(_fangPrefab, pos, Quaternion.Euler(0f, yaw, 0f));
                    EvokerFang fang = go.GetComponent<EvokerFang>();
                    // A missing component means the prefab itself lacks it, so every later shot
                    // would fail the same way; the loop stops instead of retrying.
                    if (fang == null)
                    {
                        UnityEngine.Object.Destroy(go);
                        WarnOnce(
                            ref _warnedNoComponent,
                            "[Evoker] 地刺 Prefab 根上没有 EvokerFang，本批地刺未被生成（G5 第 3 条）。");
                        break;
                    }

                    // shotIndex is the shot's position in the parsed list, skipped points
                    // included. Indices are not compacted, so fangs after a skipped point keep
                    // their original index.
                    fang.Configure(pos, yaw, shotIndex, delay, authority, enemyIndex);
                    _activeFangs.Add(fang);
                    spawned++;
                }
                catch (Exception ex)
                {
                    WarnOnce(
                        ref _warnedNoComponent,
                        "[Evoker] 生成地刺时出错，本批剩余地刺不再生成：" + ex.Message);
                    break;
                }

                shotIndex++;
            }

            Plugin.Debug(
                "[Evoker] 地刺批次 " + key + "：生成 " + spawned + " 根"
                + (skipped > 0 ? "，跳过 " + skipped + " 个失效点" : "")
                + "，权威=" + authority + "，enemyIndex=" + enemyIndex);
        }
        /// <summary>
        /// Fills the shared _parsedShots list and returns false at the first bad fang; the partial
        /// list left behind is cleared on the next call. The delay must be finite and within 0 to
        /// MaxFangDelay, and the yaw must be finite. A coordinate may be non-finite, since it is
        /// skipped later, but a finite one beyond the limit voids the batch: x = 150000 fails,
        /// while x = NaN passes.
        /// </summary>
        private static bool TryParseShots(object[] payload, int fangCount)
        {
            _parsedShots.Clear();
            for (int i = 0; i < fangCount; i++)
            {
                int baseIndex = EvokerFangPayload.HeaderCount + i * EvokerFangPayload.FieldsPerFang;
                float delay, x, y, z, yaw;
                if (!TryFloat(payload[baseIndex + EvokerFangPayload.FangDelay], out delay) || delay < 0f || delay > MaxFangDelay
                    || !TryFloatRaw(payload[baseIndex + EvokerFangPayload.FangX], out x)
                    || !TryFloatRaw(payload[baseIndex + EvokerFangPayload.FangY], out y)
                    || !TryFloatRaw(payload[baseIndex + EvokerFangPayload.FangZ], out z)
                    || !TryFloat(payload[baseIndex + EvokerFangPayload.FangYaw], out yaw)
                    || IsOutsideLimit(x) || IsOutsideLimit(y) || IsOutsideLimit(z))
                    return false;

                _parsedShots.Add(new EvokerFangShot
                {
                    Delay = delay,
                    Position = new Vector3(x, y, z),
                    Yaw = yaw,
                });
            }

            return true;
        }

        private static bool IsOutsideLimit(float v)
        {
            // NaN and infinity return false here, so they reach the per-point skip in OnFangBatch
            // instead of voiding the whole batch.
            return IsFinite(v) && Mathf.Abs(v) > MaxAbsCoordinate;
        }

        // 施法者身份：优先用施法者 PhotonView.ViewID（>0），否则用 ownerTag。
        private static int IdentityOf(int casterViewId, int casterOwnerTag)
        {
            return casterViewId > 0 ? casterViewId : casterOwnerTag;
        }

        private static string KeyOf(int levelGen, int identity, int spawnGeneration, int castSequence)
        {
            return levelGen + ":" + identity + ":" + spawnGeneration + ":" + castSequence;
        }
        /// <summary>
        /// The registration time is stored. Expiry is applied only when pruning runs, which happens
        /// once the count passes the cap; below it, entries leave only through ClearLevel.
        /// </summary>
        private static void MarkFinished(string key)
        {
            _finished[key] = Time.time;
            if (_finished.Count > FinishedBatchCap)
            {
                PruneFinished();
            }
        }

        /// <summary>
        /// Example with a cap of 128: when 129 entries exist and 10 are older than 20 seconds, 119
        /// remain and the second stage is skipped. When none are old, the 129 keys are sorted and
        /// the single oldest is removed.
        /// </summary>
        private static void PruneFinished()
        {
            float cutoff = Time.time - FinishedBatchMemory;
            _scratchKeys.Clear();
            foreach (KeyValuePair<string, float> kv in _finished)
            {
                if (kv.Value < cutoff)
                {
                    _scratchKeys.Add(kv.Key);
                }
            }

            for (int i = 0; i < _scratchKeys.Count; i++)
            {
                _finished.Remove(_scratchKeys[i]);
            }

            // 过期份额之外还超上限：按登记时刻从旧到新批量剔除。
            if (_finished.Count > FinishedBatchCap)
            {
                _scratchKeys.Clear();
                _scratchKeys.AddRange(_finished.Keys);
                // Sorts by registration time in ascending order, so the oldest keys come first and
                // are the ones removed.
                _scratchKeys.Sort((a, b) => _finished[a].CompareTo(_finished[b]));
                int overflow = _finished.Count - FinishedBatchCap;
                for (int i = 0; i < overflow && i < _scratchKeys.Count; i++)
                {
                    _finished.Remove(_scratchKeys[i]);
                }
            }
        }

        // 解析施法者的敌人索引（调用端已确认权威）。
        // 先按 PhotonView.ViewID 找施法者上的 Enemy（或其 EnemyParent 的 Enemy）；
        // ownerTag ≥ 1000000 时，tag - 1000000 即敌人索引，需在 EnemyDirector.enemiesSpawned 中确实存在。
        // 解析不到即返 -1，本批不结算伤害。
        private static int ResolveEnemyIndex(int casterViewId, int casterOwnerTag)
        {
            try
            {
                // Any exception in the lookup is logged at debug level and results in -1.
                PhotonView view = (casterViewId > 0) ? PhotonView.Find(casterViewId) : null;
                if (view != null)
                {
                    GameObject go = view.gameObject;
                    Enemy direct = go.GetComponent<Enemy>();
                    if (direct == null)
                    {
                        EnemyParent parentComp = go.GetComponentInParent<EnemyParent>();
                        direct = (parentComp != null) ? parentComp.Enemy : null;
                    }

                    if (direct != null)
                    {
                        int index = SemiFunc.EnemyGetIndex(direct);
                        if (index >= 0)
                        {
                            return index;
                        }
                    }
                }

                if (casterOwnerTag >= PillagerNetwork.FallbackOwnerTagBase)
                {
                    // The tag minus the base gives a candidate index. It is returned only if some
                    // spawned enemy actually reports that index through EnemyGetIndex.
                    int tagIndex = casterOwnerTag - PillagerNetwork.FallbackOwnerTagBase;
                    EnemyDirector director = EnemyDirector.instance;
                    if (director != null && director.enemiesSpawned != null)
                    {
                        List<EnemyParent> spawnedEnemies = director.enemiesSpawned;
                        for (int i = 0; i < spawnedEnemies.Count; i++)
                        {
                            EnemyParent parent = spawnedEnemies[i];
                            if (parent == null || parent.Enemy == null)
                            {
                                continue;
                            }

                            if (SemiFunc.EnemyGetIndex(parent.Enemy) == tagIndex)
                            {
                                return tagIndex;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Debug("[Evoker] 解析施法者敌人索引失败（本次不结算伤害）：" + ex.Message);
            }

            return -1;
        }

        private static bool IsFromAuthority(EventData data)
        {
            // Without a GameManager nothing is accepted. In single player every event is accepted;
            // in multiplayer only events whose sender is the master client's actor number are
            // accepted.
            if (GameManager.instance == null)
            {
                return false;
            }

            if (!GameManager.Multiplayer())
            {
                return true; // 单机：收发同人
            }

            Photon.Realtime.Player master = Photon.Pun.PhotonNetwork.MasterClient;
            return master != null && data.Sender == master.ActorNumber;
        }

        // 单机或多人的 MasterClient。
        private static bool IsAuthority()
        {
            if (GameManager.instance == null)
            {
                return false;
            }

            return SemiFunc.IsMasterClientOrSingleplayer();
        }

        private static int LevelGeneration()
        {
            // Uses the number of completed levels as the level stamp, or 0 when no RunManager
            // exists.
            return RunManager.instance != null ? RunManager.instance.levelsCompleted : 0;
        }

        private static bool IsFinite(float v)
        {
            return !(float.IsNaN(v) || float.IsInfinity(v));
        }

        // 只报一次，免得刷爆控制台。
        private static void WarnOnce(ref bool flag, string message)
        {
            if (flag)
            {
                return;
            }

            flag = true;
            Plugin.Log?.LogWarning(message);
        }

        // object[] 里的数可能以不同的装箱类型到达，逐一容忍几种装法。
        private static bool TryInt(object o, out int value)
        {
            // Accepts only whole numbers that fit in an int. For example, a float 3.0 gives 3, 3.5
            // is rejected, and a long above int.MaxValue is rejected.
            switch (o)
            {
                case int i: value = i; return true;
                case byte b: value = b; return true;
                case short s: value = s; return true;
                case long l: if (l >= int.MinValue && l <= int.MaxValue) { value = (int)l; return true; } break;
                case float f: if (!IsFinite(f) || f != Mathf.Floor(f)) break; value = (int)f; return true;
                case double d: if (double.IsNaN(d) || double.IsInfinity(d) || d != Math.Floor(d)) break; value = (int)d; return true;
            }

            value = 0;
            return false;
        }

        private static bool TryFloat(object o, out float value)
        {
            // Adds a finiteness check on top of TryFloatRaw. It is used for delay and yaw, which
            // must be finite.
            if (!TryFloatRaw(o, out value))
            {
                return false;
            }

            return IsFinite(value);
        }

        private static bool TryFloatRaw(object o, out float value)
        {
            // Accepts NaN and infinity, and does not accept byte or short, unlike TryInt. A double
            // too large for float becomes infinity when cast; for example, 1e40 is then rejected
            // by TryFloat, or skipped later if it is a coordinate.
            switch (o)
            {
                case float f: value = f; break;
                case double d: value = (float)d; break;
                case int i: value = i; break;
                case long l: value = l; break;
                default: value = 0f; return false;
            }

            return true;
        }
        // 复用的批次解析结果。
        private static readonly List<EvokerFangShot> _parsedShots = new List<EvokerFangShot>();
    }
}
