/*
 * Turns a host-side shot into a display-only arrow on every machine, using three REPOLib networked
 * events for shots, hits and weapon phases. The host calls RaiseShot, which broadcasts to all
 * machines including itself. On each machine OnShotEvent checks every field, and SpawnArrow
 * creates the arrow locally; on the host it also records a ShotMeta under a composed int id, so
 * RaiseHit can later rebuild the hit packet from the owner view, spawn generation and raw shot id.
 * OnHitEvent ends the matching arrow and remembers its key, so a shot packet that arrives after
 * its hit spawns nothing. Shots that arrive before the arrow prefab exists wait in a short queue
 * that SetArrowPrefab replays; all tables are static, and ClearLevel empties them.
 */
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using REPOLib.Modules;
using UnityEngine;

namespace Illagers
{
    /// <summary>
    /// 掠夺者的联机层：把“主机发射一支箭”变成每台机器上真实存在的一支箭。
    ///
    /// - 箭是【纯展示】：各端本机步进飞行。
    ///   发射包携带 关卡代次/射手ViewID/发射代次/射击序号/起点/方向/速度/寿命/敌人下标，
    ///   撞击点另用撞击包一次性广播（不走状态同步）。
    /// - Raise 侧 RaiseAll，Receive 侧只认主机发来的包并逐字段校验，解析失败一律丢弃。
    /// - 关卡代次不符的包一律丢弃；ClearLevel 清理本地箭与缓存。
    /// </summary>
    internal static class PillagerNetwork
    {
        // ---------- REPOLib 网络事件 ----------
        private static NetworkedEvent _shotEvent;
        private static NetworkedEvent _hitEvent;
        private static NetworkedEvent _phaseEvent;
        /// <summary>
        /// Set before registration is checked, so a failed registration (an event code of 0) is not
        /// retried by later Init calls.
        /// </summary>
        private static bool _inited;

        // ---------- 本机箭表现 Prefab ----------
        private static GameObject _arrowPrefab;

        // ---------- 仅提示一次的警告位（避免刷屏；ClearLevel 复位）----------
        private static bool _warnedNoPrefab;
        private static bool _warnedNoShooter;
        private static bool _warnedNoMeta;
        private static bool _warnedBadPayload;
        private static bool _warnedNotInited;
        private static bool _warnedNoViewId;

        // 包字段数（解析逐字段校验）
        private const int ShotFieldCount = 13;
        /// <summary>
        /// Hit payload order is level, owner view, spawn generation, raw shot id, end point x/y/z
        /// and result; it must match the array built in RaiseHit.
        /// </summary>
        private const int HitFieldCount = 8;
        /// <summary>
        /// Phase payload order is level, owner view, spawn generation, phase and progress, as built
        /// in RaisePhase.
        /// </summary>
        private const int PhaseFieldCount = 5;

        // 边界夹值（解析侧，防坏包注入极端数值）
        private const float MaxSpeed = 300f;
        /// <summary>
        /// OnShotEvent drops a shot whose speed or life exceeds these limits rather than clamping
        /// it, and it also drops zero or negative values.
        /// </summary>
        private const float MaxLifeSeconds = 30f;

        // 箭 Prefab 尚未到位时的短时等待
        private const float PendingShotWait = 2f;
        /// <summary>
        /// Queued shots older than PendingShotWait seconds are pruned before each enqueue and each
        /// flush; at most this many wait, and later ones are dropped with a one-time warning.
        /// </summary>
        private const int PendingShotCap = 16;

        // 已终止的射击 id 记忆：撞击包可能先到、发射包后到。
        private const float FinishedShotMemory = 15f;
        /// <summary>
        /// _finished is pruned only after it grows past this count: first the entries older than
        /// FinishedShotMemory go, then the oldest ones until the count is back at the cap.
        /// </summary>
        private const int FinishedShotCap = 128;
        // 主机撞击路由表的上限。
        private const float ShotMetaMemory = 30f;
        /// <summary>
        /// _hostShots follows the same two-stage pruning, using ShotMetaMemory as the age limit and
        /// this value as the cap.
        /// </summary>
        private const int ShotMetaCap = 256;
        /// <summary>
        /// When _lastPhaseGen tracks more shooters than this, it is cleared completely, which also
        /// resets the ordering gate for every shooter.
        /// </summary>
        private const int PhaseGenCap = 256;

        // 命中音只提示一次
        private static bool _warnedNoHitVoice;

        // 射手没有 PhotonView 时用“基数 + 敌人下标”作为射手标识
        internal const int FallbackOwnerTagBase = 1000000;

        // ---------- 活跃箭表 ----------
        /// <summary>联机键 = OwnerViewId:SpawnGeneration:RawShotId。</summary>
        private static readonly Dictionary<string, PillagerArrowProjectile> _active =
            new Dictionary<string, PillagerArrowProjectile>();

        // ---------- 主机发射登记：撞击包回程 ----------
        private static readonly Dictionary<int, ShotMeta> _hostShots =
            new Dictionary<int, ShotMeta>();

        // ---------- 已结束射击记忆：撞击包先到、发射包后到的兜底 ----------
        private static readonly Dictionary<string, float> _finished =
            new Dictionary<string, float>();

        // ---------- 射手阶段广播的乱序闸 ----------
        private static readonly Dictionary<int, int> _lastPhaseGen =
            new Dictionary<int, int>();

        // ---------- 箭 Prefab 未到位时，发射包先挂着，Prefab 到位后补发 ----------
        private static readonly List<PendingShot> _pending = new List<PendingShot>();

        // ---------- 复用缓冲，热路径不分配 ----------
        private static readonly List<string> _scratchKeys = new List<string>();
        /// <summary>
        /// Both scratch lists collect entries first and remove them afterwards, because a
        /// Dictionary cannot be changed while it is being enumerated.
        /// </summary>
        private static readonly List<KeyValuePair<int, ShotMeta>> _scratchShots =
            new List<KeyValuePair<int, ShotMeta>>();

        /// <summary>
        /// Snapshot of a shot packet that has already passed validation, stamped with Time.time
        /// when it is queued so PrunePendingShots can age it out.
        /// </summary>
        private struct PendingShot
        {
            public float At;
            public int OwnerViewId;
            public int SpawnGeneration;
            public int RawShotId;
            public Vector3 Origin;
            public Vector3 Direction;
            public float Speed;
            public float LifeSeconds;
            public int EnemyIndex;
        }

        /// <summary>
        /// Host-only record keyed by the composed shot id. It keeps the three parts of the network
        /// key so RaiseHit can rebuild them, and At for age-based pruning.
        /// </summary>
        private struct ShotMeta
        {
            public int OwnerViewId;
            public int SpawnGeneration;
            public int RawShotId;
            public float At;
        }

        /// <summary>注册三个网络事件，只执行一次。事件码为 0 时只记错误，本地仍可运行。</summary>
        public static void Init()
        {
            if (_inited) return;
            _inited = true;
            // REPOLib assigns each event a code. A code of 0 counts as a failed registration, and
            // every Raise method then returns without sending anything.
            _shotEvent = new NetworkedEvent("Illagers.Pillager.Shot", OnShotEvent);
            _hitEvent = new NetworkedEvent("Illagers.Pillager.Hit", OnHitEvent);
            _phaseEvent = new NetworkedEvent("Illagers.Pillager.Phase", OnPhaseEvent);
            if (_shotEvent.EventCode == 0 || _hitEvent.EventCode == 0 || _phaseEvent.EventCode == 0)
            {
                Plugin.Log?.LogError("[Pillager] 网络事件注册失败（事件码为 0）：掠夺者不会联机同步，本地仍可运行。");
                return;
            }
            Plugin.Log?.LogInfo("[Pillager] 网络事件已注册：Illagers.Pillager.Shot(code=" + _shotEvent.EventCode +
                ") / Illagers.Pillager.Hit(code=" + _hitEvent.EventCode +
                ") / Illagers.Pillager.Phase(code=" + _phaseEvent.EventCode + ")");
        }

        /// <summary>Prefab 到位后调用，并补发等待中的箭。</summary>
        public static void SetArrowPrefab(GameObject prefab)
        {
            // A null prefab is ignored and the previous prefab stays in place.
            if (prefab == null) return;
            bool changed = !ReferenceEquals(_arrowPrefab, prefab);
            _arrowPrefab = prefab;
            if (changed) Plugin.Log?.LogInfo("[Pillager] 资源就绪：箭 Prefab = " + prefab.name);
            // Runs even when the same prefab is set again; FlushPendingShots returns at once when
            // nothing is waiting.
            FlushPendingShots();
        }

        // =================================================================
        //  发射广播（主机侧）
        // =================================================================

        /// <summary>主机发射一支箭时调用：RaiseAll，主机自己也收到并生成这支箭。</summary>
        public static bool RaiseShot(int ownerViewId, int spawnGeneration, int shotId,
            Vector3 origin, Vector3 direction, float speed, float lifeSeconds, int enemyIndex)
        {
            if (!IsAuthority()) return false;     // 只有主机会发射
            // 射手拿不到 PhotonView.ViewID 时无法联机对位，丢弃这一发。
            if (ownerViewId <= 0)
            {
                WarnOnce(ref _warnedNoViewId, "[Pillager] 发射被丢弃：射手拿不到 PhotonView.ViewID（本发作废，主机不会开下一轮）。");
                return false;
            }
            if (_shotEvent == null || _shotEvent.EventCode == 0)
            {
                WarnOnce(ref _warnedNotInited, "[Pillager] 发射被丢弃：网络事件尚未就绪（Init 未成功）。");
                return false;
            }
            // The direction is normalized before sending. A zero-length, NaN or infinite vector is
            // refused with false, so the caller knows nothing was sent.
            float dirMag = direction.magnitude;
            if (dirMag < 0.0001f || float.IsNaN(dirMag) || float.IsInfinity(dirMag)) return false;
            Vector3 dir = direction / dirMag;
            // Indices must match OnShotEvent: 0 level, 1 owner view, 2 spawn generation, 3 raw
            // shot id, 4–6 origin, 7–9 unit direction, 10 speed, 11 life, 12 enemy index.
            object[] payload = new object[] { LevelGeneration(), ownerViewId, spawnGeneration, shotId,
                origin.x, origin.y, origin.z, dir.x, dir.y, dir.z, speed, lifeSeconds, enemyIndex };
            // Speed and life are not checked here. A value outside OnShotEvent's limits is sent
            // but rejected by every receiver, including this machine under RaiseAll.
            _shotEvent.RaiseEvent(payload, NetworkingEvents.RaiseAll, SendOptions.SendReliable);
            return true;
        }

        /// <summary>主机箭飞行结束时调用：查发射登记 → 广播撞击包并从表里删掉。</summary>
        public static void RaiseHit(int shotId, Vector3 endPoint, ArrowHitResult result)
        {
            // There is no authority check here; only the host fills _hostShots, so on other
            // machines the lookup below finds nothing.
            if (_hitEvent == null || _hitEvent.EventCode == 0) return;
            ShotMeta meta;
            // shotId is the composed id that SpawnArrow passed to the arrow through Initialize and
            // stored in _hostShots.
            if (!_hostShots.TryGetValue(shotId, out meta))
            {
                WarnOnce(ref _warnedNoMeta, "[Pillager] 撞击包缺少发射登记，客户端展示箭将等到寿命结束才消失。");
                return;
            }
            // The entry is removed before sending, so a second report for the same shot finds no
            // entry and only triggers the one-time warning.
            _hostShots.Remove(shotId);
            object[] payload = new object[] { LevelGeneration(), meta.OwnerViewId,
                meta.SpawnGeneration, meta.RawShotId, endPoint.x, endPoint.y, endPoint.z, (int)result };
            _hitEvent.RaiseEvent(payload, NetworkingEvents.RaiseAll, SendOptions.SendReliable);
        }

        /// <summary>射手端表现阶段广播（主机 RaiseAll 一次）。</summary>
        public static void RaisePhase(int ownerViewId, int spawnGeneration,
            PillagerWeaponPhase phase, float progress01)
        {
            if (!IsAuthority()) return;
            if (_phaseEvent == null || _phaseEvent.EventCode == 0) return;
            if (ownerViewId <= 0) return;
            object[] payload = new object[] { LevelGeneration(), ownerViewId,
                spawnGeneration, (int)phase, Mathf.Clamp01(progress01) };
            _phaseEvent.RaiseEvent(payload, NetworkingEvents.RaiseAll, SendOptions.SendReliable);
        }

        // =================================================================
        //  接收广播
        // =================================================================

        /// <summary>发射包解析：逐字段强制类型 → 夹值 → 生成箭。</summary>
        private static void OnShotEvent(EventData data)
        {
            // Packets from any sender other than the master client are ignored; in singleplayer
            // every packet is accepted.
            if (!IsFromAuthority(data)) return;
            object[] payload = data.CustomData as object[];
            if (payload == null || payload.Length != ShotFieldCount)
            {
                WarnOnce(ref _warnedBadPayload, "[Pillager] 丢弃字段数不符的发射包（协议不一致？）。");
                return;
            }
            // 解析阶段：逐字段强制类型，解析失败即丢弃
            if (!TryInt(payload[0], out int sentLevel) || sentLevel != LevelGeneration()) return;
            // Owner view and raw shot id must be positive, while spawn generation and enemy index
            // may take any int value.
            if (!TryInt(payload[1], out int ownerViewId) || ownerViewId <= 0) return;
            if (!TryInt(payload[2], out int spawnGeneration)) return;
            if (!TryInt(payload[3], out int rawShotId) || rawShotId <= 0) return;
            if (!TryFloat(payload[4], out float ox) || !TryFloat(payload[5], out float oy) || !TryFloat(payload[6], out float oz)) return;
            if (!TryFloat(payload[7], out float dx) || !TryFloat(payload[8], out float dy) || !TryFloat(payload[9], out float dz)) return;
            if (!TryFloat(payload[10], out float speed) || speed <= 0f || speed > MaxSpeed) return;
            if (!TryFloat(payload[11], out float lifeSeconds) || lifeSeconds <= 0f || lifeSeconds > MaxLifeSeconds) return;
            if (!TryInt(payload[12], out int enemyIndex)) return;
            Vector3 origin = new Vector3(ox, oy, oz);
            Vector3 direction = new Vector3(dx, dy, dz);
            // The received direction is normalized again because the wire floats are only checked
            // for being finite, not for unit length; a near-zero vector is dropped.
            if (direction.sqrMagnitude < 0.000001f) return;
            direction.Normalize();

            SpawnArrow(ownerViewId, spawnGeneration, rawShotId, origin, direction,
                speed, lifeSeconds, enemyIndex);
        }

        /// <summary>撞击包解析：终止对应的箭，有撞击结果时播放命中音。</summary>
        private static void OnHitEvent(EventData data)
        {
            if (!IsFromAuthority(data)) return;
            object[] payload = data.CustomData as object[];
            if (payload == null || payload.Length != HitFieldCount)
            {
                WarnOnce(ref _warnedBadPayload, "[Pillager] 丢弃字段数不符的撞击包（协议不一致？）。");
                return;
            }
            // 解析阶段：逐字段强制类型，解析失败即丢弃
            if (!TryInt(payload[0], out int sentLevel) || sentLevel != LevelGeneration()) return;
            if (!TryInt(payload[1], out int ownerViewId) || ownerViewId <= 0) return;
            if (!TryInt(payload[2], out int spawnGeneration)) return;
            if (!TryInt(payload[3], out int rawShotId) || rawShotId <= 0) return;
            if (!TryFloat(payload[4], out float ex) || !TryFloat(payload[5], out float ey) || !TryFloat(payload[6], out float ez)) return;
            if (!TryInt(payload[7], out int resultInt)) return;
            // Example: 2 becomes (ArrowHitResult)2, while 7 or -1 becomes None, which also
            // suppresses the hit voice below.
            ArrowHitResult result = (resultInt >= 0 && resultInt <= 3)
                ? (ArrowHitResult)resultInt
                : ArrowHitResult.None;

            string key = KeyOf(ownerViewId, spawnGeneration, rawShotId);
            // The key is marked finished before the active arrow is looked up, so if the shot
            // packet arrives later, SpawnArrow finds the key in _finished and spawns nothing.
            MarkFinished(key);
            if (_active.TryGetValue(key, out PillagerArrowProjectile arrow))
            {
                _active.Remove(key);
                // If the arrow's GameObject was already destroyed, Unity's overloaded null check
                // is true and termination is skipped; the entry is removed either way.
                if (arrow != null) arrow.ForceTerminate(new Vector3(ex, ey, ez));
            }

            // 寿命超时（结果 None）不播命中音。
            if (result != ArrowHitResult.None)
            {
                PlayHitVoice(ownerViewId, new Vector3(ex, ey, ez));
                Plugin.Debug($"[Pillager] 箭终止（{result}），撞击音已在终止点 ({ex:F2},{ey:F2},{ez:F2}) 播放。");
            }
        }

        /// <summary>射手端阶段包解析：按发射代次过滤乱序，再交给射手的表现层。</summary>
        private static void OnPhaseEvent(EventData data)
        {
            if (!IsFromAuthority(data)) return;
            object[] payload = data.CustomData as object[];
            if (payload == null || payload.Length != PhaseFieldCount)
            {
                WarnOnce(ref _warnedBadPayload, "[Pillager] 丢弃字段数不符的阶段包（协议不一致？）。");
                return;
            }
            // 解析阶段：逐字段强制类型，解析失败即丢弃
            if (!TryInt(payload[0], out int sentLevel) || sentLevel != LevelGeneration()) return;
            if (!TryInt(payload[1], out int ownerViewId) || ownerViewId <= 0) return;
            if (!TryInt(payload[2], out int spawnGeneration)) return;
            // The phase must be 0–2 before it is cast to PillagerWeaponPhase.
            if (!TryInt(payload[3], out int phaseInt) || phaseInt < 0 || phaseInt > 2) return;
            if (!TryFloat(payload[4], out float progress01)) return;

            // The shooter must resolve on this machine before the gate is updated, so a packet for
            // an unknown shooter leaves _lastPhaseGen unchanged.
            PillagerBehaviour behaviour = ResolveBehaviour(ownerViewId);
            if (behaviour == null) return;
            // 发射代次更旧的包丢弃
            if (_lastPhaseGen.TryGetValue(ownerViewId, out int last) && spawnGeneration < last) return;
            // Example: if the last generation is 4, a packet with 3 is dropped, while 4 or 5
            // passes and 5 becomes the new floor; equal generations always pass.
            _lastPhaseGen[ownerViewId] = spawnGeneration;
            if (_lastPhaseGen.Count > PhaseGenCap) _lastPhaseGen.Clear();

            behaviour.Visuals?.SetPhase((PillagerWeaponPhase)phaseInt, progress01);
        }

        // =================================================================
        //  箭生成
        // =================================================================

        /// <summary>本机实例化一支箭。Prefab 未到位则挂着（短时等待补发）。</summary>
        private static void SpawnArrow(int ownerViewId, int spawnGeneration, int rawShotId,
            Vector3 origin, Vector3 direction, float speed, float lifeSeconds, int enemyIndex)
        {
            string key = KeyOf(ownerViewId, spawnGeneration, rawShotId);
            // Skips keys that already ended (the hit arrived first) and keys already flying (a
            // duplicate packet or a replayed queued shot).
            if (_finished.ContainsKey(key)) return;
            if (_active.ContainsKey(key)) return;
            if (_arrowPrefab == null)
            {
                EnqueuePendingShot(ownerViewId, spawnGeneration, rawShotId, origin, direction, speed, lifeSeconds, enemyIndex);
                return;
            }
            // The rotation comes from the direction, which every caller has already normalized and
            // checked to be non-zero.
            GameObject go = Object.Instantiate(_arrowPrefab, origin, Quaternion.LookRotation(direction));
            PillagerArrowProjectile arrow = go.GetComponent<PillagerArrowProjectile>();
            // A prefab without the projectile component on its root yields no arrow; the new
            // instance is destroyed right away.
            if (arrow == null)
            {
                Object.Destroy(go);
                WarnOnce(ref _warnedBadPayload, "[Pillager] 箭 Prefab 根上没有 PillagerArrowProjectile，发射包的箭已被丢弃（G5 第 3 条）。");
                return;
            }
            bool isHost = IsAuthority();
            // Example: view 1001, generation 3 and raw shot 7 give (1001 * 100003 + 7) * 1009 + 3,
            // wrapping in int arithmetic. RaiseHit later looks up _hostShots by this composed id,
            // not by the raw one, so a respawned shooter's reused raw ids get entries of their own.
            int shotId = ComposeShotId(ownerViewId, spawnGeneration, rawShotId);
            // The shooter root may be null when neither lookup in ResolveShooterRoot finds a
            // match.
            arrow.BindShooter(ResolveShooterRoot(ownerViewId));
            arrow.Initialize(shotId, origin, direction, speed, lifeSeconds, enemyIndex, isHost);
            _active[key] = arrow;
            // The fire effect on the shooter is triggered here only on clients.
            if (!isHost) PlayFireOnShooter(ownerViewId);
            if (isHost)
            {
                // The host records the shot under the composed id so RaiseHit can turn the arrow's
                // report back into the network key.
                _hostShots[shotId] = new ShotMeta
                {
                    OwnerViewId = ownerViewId,
                    SpawnGeneration = spawnGeneration,
                    RawShotId = rawShotId,
                    At = Time.time
                };
                // Pruning does nothing until the table holds more than ShotMetaCap entries.
                PruneHostShots();
            }
        }

        private static void EnqueuePendingShot(int ownerViewId, int spawnGeneration, int rawShotId,
            Vector3 origin, Vector3 direction, float speed, float lifeSeconds, int enemyIndex)
        {
            // Pruning runs before the cap check so that stale entries free up slots for new ones.
            PrunePendingShots();
            if (_pending.Count >= PendingShotCap)
            {
                WarnOnce(ref _warnedNoPrefab, "[Pillager] 箭 Prefab 尚未就绪，等待队列已满，发射包被丢弃。请检查 G5 第 5 条：Behaviour 的 ArrowPrefab 是否已拖引用。");
                return;
            }
            _pending.Add(new PendingShot
            {
                At = Time.time,
                OwnerViewId = ownerViewId,
                SpawnGeneration = spawnGeneration,
                RawShotId = rawShotId,
                Origin = origin,
                Direction = direction,
                Speed = speed,
                LifeSeconds = lifeSeconds,
                EnemyIndex = enemyIndex
            });
        }

        /// <summary>Prefab 到位后补发仍在等待期内的箭。</summary>
        private static void FlushPendingShots()
        {
            if (_pending.Count == 0) return;
            // Pruning first prevents shots older than PendingShotWait from being replayed.
            PrunePendingShots();
            int flushed = 0;
            // Each queued shot goes through SpawnArrow again, so finished or duplicate keys are
            // still filtered; the prefab is already set, so nothing is added back to _pending
            // during the loop.
            for (int i = 0; i < _pending.Count; i++)
            {
                PendingShot shot = _pending[i];
                SpawnArrow(shot.OwnerViewId, shot.SpawnGeneration, shot.RawShotId, shot.Origin,
                    shot.Direction, shot.Speed, shot.LifeSeconds, shot.EnemyIndex);
                // The count includes shots that SpawnArrow skipped, so it measures replay
                // attempts, not arrows created.
                flushed++;
            }
            _pending.Clear();
            if (flushed > 0) Plugin.Debug($"[Pillager] 箭 Prefab 就绪后补发了 {flushed} 支等待中的箭。");
        }

        private static void PrunePendingShots()
        {
            if (_pending.Count == 0) return;
            // Example: at Time.time 10 the cutoff is 8, so a shot queued at 7.5 is removed and one
            // queued at 8.2 is kept.
            float stale = Time.time - PendingShotWait;
            // The loop walks backwards so that RemoveAt does not shift entries that have not been
            // checked yet.
            for (int i = _pending.Count - 1; i >= 0; i--)
                if (_pending[i].At < stale) _pending.RemoveAt(i);
        }

        /// <summary>清关：销毁本地箭并清空缓存与警告位。</summary>
        public static void ClearLevel()
        {
            foreach (KeyValuePair<string, PillagerArrowProjectile> kv in _active)
            {
                // Only arrows whose GameObject still exists are destroyed; the table is cleared
                // afterwards.
                if (kv.Value != null) Object.Destroy(kv.Value.gameObject);
            }
            _active.Clear();
            _hostShots.Clear();
            _finished.Clear();
            _pending.Clear();
            _lastPhaseGen.Clear();
            // Resets the one-time warnings listed here so they can fire again in the next level.
            _warnedNoPrefab = _warnedNoShooter = _warnedNoMeta =
                _warnedBadPayload = _warnedNotInited = _warnedNoViewId = false;
            Plugin.Debug("[Pillager] ClearLevel：已清理活跃箭与缓存。");
        }

        private static string KeyOf(int ownerViewId, int spawnGeneration, int rawShotId)
        {
            // Example: view 1001, generation 3 and raw 7 give "1001:3:7"; this string keys _active
            // and _finished on every machine.
            return ownerViewId + ":" + spawnGeneration + ":" + rawShotId;
        }

        /// <summary>
        /// The same three inputs always give the same int, which lets RaiseHit find the entry that
        /// SpawnArrow stored for that shot.
        /// </summary>
        private static int ComposeShotId(int ownerViewId, int spawnGeneration, int rawShotId)
        {
            return (ownerViewId * 100003 + rawShotId) * 1009 + spawnGeneration;
        }

        private static void MarkFinished(string key)
        {
            // A repeated hit for the same key only refreshes its timestamp.
            _finished[key] = Time.time;
            if (_finished.Count > FinishedShotCap) PruneFinished();
        }

        private static void PruneFinished()
        {
            // Example: at Time.time 100 the cutoff is 85, so every key that ended before 85 is
            // dropped in the first pass.
            float stale = Time.time - FinishedShotMemory;
            _scratchKeys.Clear();
            foreach (KeyValuePair<string, float> kv in _finished)
                if (kv.Value < stale) _scratchKeys.Add(kv.Key);
            for (int i = 0; i < _scratchKeys.Count; i++) _finished.Remove(_scratchKeys[i]);
            if (_finished.Count > FinishedShotCap)
            {
                // 还超限：按时间戳升序（最早结束优先）删到上限
                _scratchKeys.Clear();
                _scratchKeys.AddRange(_finished.Keys);
                // If the table is still over the cap, keys are sorted by end time in ascending
                // order, and the first (count − cap) of them are removed.
                _scratchKeys.Sort((a, b) => _finished[a].CompareTo(_finished[b]));
                int over = _finished.Count - FinishedShotCap;
                for (int i = 0; i < over && i < _scratchKeys.Count; i++) _finished.Remove(_scratchKeys[i]);
            }
        }

        private static void PruneHostShots()
        {
            // Below the cap nothing is pruned, however old the entries are.
            if (_hostShots.Count <= ShotMetaCap) return;
            float stale = Time.time - ShotMetaMemory;
            _scratchShots.Clear();
            foreach (KeyValuePair<int, ShotMeta> kv in _hostShots)
                if (kv.Value.At < stale) _scratchShots.Add(kv);
            for (int i = 0; i < _scratchShots.Count; i++) _hostShots.Remove(_scratchShots[i].Key);
            if (_hostShots.Count <= ShotMetaCap) return;
            _scratchShots.Clear();
            _scratchShots.AddRange(_hostShots);
            // Second pass: entries are sorted by record time, and the oldest ones are removed
            // until exactly ShotMetaCap remain.
            _scratchShots.Sort((a, b) => a.Value.At.CompareTo(b.Value.At));
            int over = _hostShots.Count - ShotMetaCap;
            for (int i = 0; i < over && i < _scratchShots.Count; i++) _hostShots.Remove(_scratchShots[i].Key);
        }

        // =================================================================
        //  发送权校验
        // =================================================================

        /// <summary>“广播发送方”校验：单机直接信；联机时 EventData.Sender 必须等于
        /// PhotonNetwork.MasterClient.ActorNumber。</summary>
        private static bool IsFromAuthority(EventData data)
        {
            // With no GameManager every packet is rejected.
            if (GameManager.instance == null) return false;
            if (!GameManager.Multiplayer()) return true;
            Player master = PhotonNetwork.MasterClient;
            if (master == null) return false;
            // The sender must match the current master's actor number; while no master is known,
            // everything is rejected.
            return data.Sender == master.ActorNumber;
        }

        /// <summary>权威侧校验：本机是否为主机或单机。</summary>
        private static bool IsAuthority()
        {
            if (GameManager.instance == null) return false;
            // With no GameManager this machine never counts as the authority, so nothing is
            // raised.
            return SemiFunc.IsMasterClientOrSingleplayer();
        }

        /// <summary>关卡代次：已完成的关卡数。</summary>
        private static int LevelGeneration()
        {
            // Falls back to 0 when there is no RunManager, and both the sender and the receiver
            // use this same value in their comparisons.
            return RunManager.instance != null ? RunManager.instance.levelsCompleted : 0;
        }

        // =================================================================
        //  射手查找
        // =================================================================

        private static Transform ResolveShooterRoot(int ownerViewId)
        {
            // The owner's PhotonView is tried first, and the lookup climbs to its EnemyParent when
            // one exists, falling back to the view's own transform.
            PhotonView view = PhotonView.Find(ownerViewId);
            if (view != null)
            {
                EnemyParent parent = view.GetComponentInParent<EnemyParent>();
                return parent != null ? parent.transform : view.transform;
            }
            EnemyDirector director = EnemyDirector.instance;
            if (director != null && director.enemiesSpawned != null)
            {
                List<EnemyParent> spawned = director.enemiesSpawned;
                for (int i = 0; i < spawned.Count; i++)
                {
                    EnemyParent parent = spawned[i];
                    if (parent == null || parent.Enemy == null || parent.Enemy.PhotonView == null) continue;
                    // The scan matches either the exact view id or a fallback tag; for example,
                    // 1000005 matches the spawned enemy with index 5.
                    if (parent.Enemy.PhotonView.ViewID == ownerViewId ||
                        (ownerViewId >= FallbackOwnerTagBase && ownerViewId - FallbackOwnerTagBase == SemiFunc.EnemyGetIndex(parent.Enemy)))
                        return parent.transform;
                }
            }
            // Returns null after the one-time warning; SpawnArrow still binds that null to the
            // arrow.
            WarnOnce(ref _warnedNoShooter, "[Pillager] 找不到射手根节点，这支箭不会忽略射手自身的 Collider（可能被弩口处的自身碰撞体挡下）。");
            return null;
        }

        private static void PlayHitVoice(int ownerViewId, Vector3 hitPoint)
        {
            // The voice plays at the end point received in the hit packet, not at the shooter.
            PillagerVisuals visuals = ResolveBehaviour(ownerViewId)?.Visuals;
            if (visuals == null)
            {
                WarnOnce(ref _warnedNoHitVoice, "[Pillager] 命中音未能播放：按射手标识找不到实例（射手已退场？）。之后不再重复提示。");
                return;
            }
            visuals.PlayVoiceAt(PillagerVoice.Hit, hitPoint);
        }

        private static void PlayFireOnShooter(int ownerViewId)
        {
            // Nothing happens, and no warning is given, if the shooter cannot be resolved.
            ResolveBehaviour(ownerViewId)?.Visuals?.PlayFire();
        }

        internal static int OwnerTagFromEnemyIndex(int enemyIndex)
        {
            // Example: index 5 gives 1000005; a negative index gives 0, which RaiseShot and
            // RaisePhase both reject because it is not positive.
            return enemyIndex < 0 ? 0 : FallbackOwnerTagBase + enemyIndex;
        }

        private static PillagerBehaviour ResolveBehaviour(int ownerViewId)
        {
            PhotonView view = PhotonView.Find(ownerViewId);
            if (view != null)
            {
                // The direct path only works when PillagerBehaviour sits on the same GameObject as
                // the PhotonView.
                PillagerBehaviour direct = view.GetComponent<PillagerBehaviour>();
                if (direct != null) return direct;
            }
            EnemyDirector director = EnemyDirector.instance;
            if (director != null && director.enemiesSpawned != null)
            {
                List<EnemyParent> spawned = director.enemiesSpawned;
                for (int i = 0; i < spawned.Count; i++)
                {
                    EnemyParent parent = spawned[i];
                    if (parent == null || parent.Enemy == null || parent.Enemy.PhotonView == null) continue;
                    if (parent.Enemy.PhotonView.ViewID == ownerViewId ||
                        (ownerViewId >= FallbackOwnerTagBase && ownerViewId - FallbackOwnerTagBase == SemiFunc.EnemyGetIndex(parent.Enemy)))
                    {
                        PillagerBehaviour behaviour = parent.Enemy.GetComponent<PillagerBehaviour>();
                        // If a matched enemy has no PillagerBehaviour, the scan continues with the
                        // next spawned enemy.
                        if (behaviour != null) return behaviour;
                    }
                }
            }
            return null;
        }

        // =================================================================
        //  杂项工具
        // =================================================================
        private static void WarnOnce(ref bool flag, string message)
        {
            // Each flag is passed by ref, so every warning type logs once until ClearLevel resets
            // its flag.
            if (flag) return;
            flag = true;
            Plugin.Log?.LogWarning(message);
        }

        // ---------- 包字段解码：不接受畸形浮点与越界整数 ----------
        private static bool TryInt(object o, out int value)
        {
            // Accepts int, byte, short, an in-range long, or a finite whole-valued float or
            // double. For example, 3.0f gives 3, while 3.5f and a long of 5000000000 both fail.
            switch (o)
            {
                case int i:
                    value = i;
                    return true;
                case byte b:
                    value = b;
                    return true;
                case short s:
                    value = s;
                    return true;
                case long l:
                    if (l >= int.MinValue && l <= int.MaxValue)
                    {
                        value = (int)l;
                        return true;
                    }
                    break;
                case float f:
                    if (!float.IsNaN(f) && !float.IsInfinity(f) && f == Mathf.Floor(f))
                    {
                        value = (int)f;
                        return true;
                    }
                    break;
                case double d:
                    if (!double.IsNaN(d) && !double.IsInfinity(d) && d == System.Math.Floor(d))
                    {
                        value = (int)d;
                        return true;
                    }
                    break;
            }
            value = 0;
            return false;
        }

        private static bool TryFloat(object o, out float value)
        {
            // Accepts float, double, int or long, then rejects NaN and infinity after conversion;
            // for example, the double 1e39 becomes infinity as a float and fails.
            switch (o)
            {
                case float f:
                    value = f;
                    break;
                case double d:
                    value = (float)d;
                    break;
                case int i:
                    value = i;
                    break;
                case long l:
                    value = l;
                    break;
                default:
                    value = 0f;
                    return false;
            }
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
