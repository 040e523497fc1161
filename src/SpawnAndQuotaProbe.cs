/*
 * Runs an opt-in, self-driving playtest inside the game. It first confirms an isolated QA data
 * folder, then patches the native valuable spawner so the first eligible volume spawns the
 * referenced prefab. It clicks through the main and save menus into a new solo run and, once the
 * level is generated, optionally runs a grab-and-lights check or a held-audio and AI-noise check.
 * Then it drops the item on the active extraction platform, verifies the haul credit, and adds
 * other loot to finish extraction. Static fields carry state between the Harmony hooks and the
 * coroutine, and each path ends the process through Application.Quit.
 */
using BepInEx.Logging;
using HarmonyLib;
using REPOLib.Modules;
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ValsaFen
{
    // Dedicated native-game check requested explicitly by `-pingi-quota-probe`.
    // It observes the game's own valuable CSV/presetting spawn and the normal extraction quota.
    internal static class SpawnAndQuotaProbe
    {
        /// <summary>
        /// Set by ObserveSpawn to the first spawned instance of the tested prefab, and later spawns
        /// are ignored while it is non-null. Because Unity's == treats destroyed objects as null,
        /// it reads as null again once extraction consumes the item, which FinishExtraction uses as
        /// its success signal.
        /// </summary>
        static ValuableObject spawned;
        static ManualLogSource log;
        /// <summary>
        /// The prefab under test, compared with == against the spawner's first argument in both
        /// hooks.
        /// </summary>
        static PrefabRef player;
        static bool testAudio;
        static bool testMonster;
        static bool testEdward;
        /// <summary>
        /// Incremented by ObserveNoise. CheckAudio snapshots it at release and then requires it not
        /// to change afterwards.
        /// </summary>
        static int noiseEvents;
        static bool audioPassed;
        /// <summary>
        /// While true, HoldGrabInput makes the local grabber report held grab input, so a grab
        /// begun by OverrideGrab persists without real input. Each check clears it before releasing
        /// or failing.
        /// </summary>
        static bool driveGrabInput;

        /// <summary>
        /// The flag is checked before any coroutine starts, so without it nothing is patched and
        /// the game runs unchanged.
        /// </summary>
        internal static void StartIfRequested(MonoBehaviour plugin, PrefabRef reference, ManualLogSource logger)
        {
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "-pingi-quota-probe") < 0)
                return;

            plugin.StartCoroutine(StartAfterIsolationCheck(reference, logger));
        }

        /// <summary>
        /// Throws, and so ends the coroutine, unless both variables are set and the persistent data
        /// path matches PINGI_QA_DATA. It then waits up to 65 s for a qa-ready file holding the
        /// nonce. Only after that does it store state and install any patches.
        /// </summary>
        private static IEnumerator StartAfterIsolationCheck(PrefabRef reference, ManualLogSource logger)
        {
            string data = Environment.GetEnvironmentVariable("PINGI_QA_DATA");
            string nonce = Environment.GetEnvironmentVariable("PINGI_QA_NONCE");
            // Both paths are normalised with GetFullPath and compared case-insensitively. An unset
            // or empty variable fails at once.
            if (string.IsNullOrEmpty(data) || string.IsNullOrEmpty(nonce) || !string.Equals(Path.GetFullPath(Application.persistentDataPath), Path.GetFullPath(data), StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("The quota probe requires the isolated QA profile.");

            string ready = Path.Combine(data, "qa-ready");
            float deadline = Time.realtimeSinceStartup + 65f;
            // The file text must equal the nonce exactly, so any extra character in qa-ready, such
            // as a trailing newline, keeps this loop waiting until the deadline.
            while ((!File.Exists(ready) || File.ReadAllText(ready) != nonce) && Time.realtimeSinceStartup < deadline)
                yield return null;
            // Re-checked after the loop because the loop also exits on the 65 s timeout.
            if (!File.Exists(ready) || File.ReadAllText(ready) != nonce)
                throw new InvalidOperationException("The QA isolation check did not pass.");

            log = logger;
            player = reference;
            // The optional probes come from the same argument list. testMonster is only read
            // inside CheckAudio, so it has an effect only together with -pingi-audio-probe.
            testAudio = Array.IndexOf(Environment.GetCommandLineArgs(), "-pingi-audio-probe") >= 0;
            testMonster = Array.IndexOf(Environment.GetCommandLineArgs(), "-pingi-monster-probe") >= 0;
            testEdward = Array.IndexOf(Environment.GetCommandLineArgs(), "-pingi-edward-probe") >= 0;
            Harmony harmony = new Harmony("ValsaFen.Playtest");
            // The prefix may swap the prefab argument before the native spawn, and the postfix
            // records the object that call produced.
            harmony.Patch(AccessTools.Method(typeof(ValuableDirector), nameof(ValuableDirector.SpawnValuable)),
                prefix: new HarmonyMethod(typeof(SpawnAndQuotaProbe), nameof(SelectPlayer)),
                postfix: new HarmonyMethod(typeof(SpawnAndQuotaProbe), nameof(ObserveSpawn)));
            if (testAudio)
            {
                harmony.Patch(AccessTools.Method(typeof(SemiFunc), nameof(SemiFunc.EnemyInvestigate)),
                    postfix: new HarmonyMethod(typeof(SpawnAndQuotaProbe), nameof(ObserveNoise)));
            }
            if (testAudio || testEdward)
            {
                // Both the audio and the Edward checks start their grab through AimNativeGrab,
                // which relies on this postfix to keep the input held.
                harmony.Patch(AccessTools.Method(typeof(PhysGrabber), nameof(PhysGrabber.GrabInputActiveGet)),
                    postfix: new HarmonyMethod(typeof(SpawnAndQuotaProbe), nameof(HoldGrabInput)));
            }
            // Yielding the nested IEnumerator runs Run as part of this same coroutine.
            yield return Run();
        }

        /// <summary>
        /// Harmony postfix on GrabInputActiveGet. It only ever forces true, and only for the
        /// singleton local grabber; other results pass through untouched.
        /// </summary>
        static void HoldGrabInput(PhysGrabber __instance, ref bool __result)
        {
            if (driveGrabInput && __instance == PhysGrabber.instance)
                __result = true;
        }

        /// <summary>
        /// Harmony postfix binding EnemyInvestigate's first three arguments by position. It counts
        /// only calls whose second argument is exactly 8, whose third is false, and whose position
        /// lies within 0.05 units of the spawned item.
        /// </summary>
        static void ObserveNoise(Vector3 __0, float __1, bool __2)
        {
            if (spawned != null && __1 == 8f && !__2 && Vector3.Distance(__0, spawned.transform.position) < 0.05f)
                noiseEvents++;
        }

        /// <summary>
        /// Runs before every SpawnValuable call. It returns early once an item exists, when the
        /// prefab already is the tested one, or when the volume is not Big (Edward probe) or Medium
        /// (otherwise). For example, with testEdward false, the first Medium volume in a level that
        /// uses the generic preset listing the prefab under medium receives the tested prefab.
        /// </summary>
        static void SelectPlayer(ref PrefabRef __0, ValuableVolume __1)
        {
            ValuableVolume.Type category = testEdward ? ValuableVolume.Type.Big : ValuableVolume.Type.Medium;
            if (spawned != null || __0 == player || __1.VolumeType != category)
                return;

            // Substitution happens only when the generic preset lists the prefab in the matching
            // size list and the current level includes that preset. Otherwise the spawn proceeds
            // with the game's own choice.
            LevelValuables preset = ValuablePresets.GenericValuablePreset;
            bool genericPlayer = preset != null && (testEdward ? preset.big : preset.medium).Contains(player);
            bool levelSelected = genericPlayer && RunManager.instance.levelCurrent.ValuablePresets.Contains(preset);
            if (genericPlayer && levelSelected)
            {
                // Match the manual playtest deterministically: keep the real CSV source, but
                // let the first valuable that reaches the native spawner be the tested plush.
                __0 = player;
                log.LogInfo($"Probe: selected the requested valuable at the first eligible {category} spawn for repeatability.");
            }
        }

        /// <summary>
        /// Records the first non-null spawn of the tested prefab, whether SelectPlayer substituted
        /// it or the game chose it. Active state is logged because Run later fails on an inactive
        /// object.
        /// </summary>
        static void ObserveSpawn(PrefabRef __0, ValuableVolume __1, ValuableObject __result)
        {
            if (__0 == player && __result != null && spawned == null)
            {
                spawned = __result;
                log.LogInfo($"Probe: native spawn at {__1.transform.position}, category {__1.VolumeType}, active={spawned.gameObject.activeInHierarchy}.");
            }
        }

        /// <summary>
        /// Each stage polls against a realtime deadline and calls Fail before stopping on timeout.
        /// Realtime waits keep the timing independent of Time.timeScale.
        /// </summary>
        private static IEnumerator Run()
        {
            log.LogInfo("Probe: private data at " + Application.persistentDataPath);
            // Keeps the player loop running when the window loses focus, so the unattended probe
            // continues to advance.
            Application.runInBackground = true;
            float deadline = Time.realtimeSinceStartup + 25f;
            MenuPageMain mainMenu = null;
            while ((mainMenu = UnityEngine.Object.FindFirstObjectByType<MenuPageMain>()) == null && Time.realtimeSinceStartup < deadline)
                yield return null;
            if (mainMenu == null)
                { Fail("main menu did not open"); yield break; }
            yield return new WaitForSecondsRealtime(1f);
            mainMenu.ButtonEventSinglePlayer();

            MenuPageSaves saveMenu = null;
            deadline = Time.realtimeSinceStartup + 10f;
            while ((saveMenu = UnityEngine.Object.FindFirstObjectByType<MenuPageSaves>()) == null && Time.realtimeSinceStartup < deadline)
                yield return null;
            if (saveMenu == null)
                { Fail("save menu did not open"); yield break; }
            yield return new WaitForSecondsRealtime(1f);

            // Captured before OnNewGame so the check after the 7 s wait can tell whether the
            // active scene ever changed.
            Scene menuScene = SceneManager.GetActiveScene();
            saveMenu.OnNewGame();
            log.LogInfo("Probe: requested a new solo run.");
            yield return new WaitForSecondsRealtime(7f);
            // Same scene still active while RunManager already reports a level is the condition
            // treated as a stalled transition.
            if (SceneManager.GetActiveScene() == menuScene && SemiFunc.RunIsLevel())
            {
                // The native Main scene can preserve the selected level without running the
                // online/menu transition's generation callback. Reload it on the same solo
                // RunManager selection so the probe measures the real game, not that stall.
                log.LogInfo("Probe: solo transition stalled in the hidden menu. Reloading the native Main scene with the selected level.");
                yield return SceneManager.LoadSceneAsync("Main");
            }

            // The loop does not fail on timeout itself; the spawned check right after decides the
            // outcome.
            deadline = Time.realtimeSinceStartup + 48f;
            while ((LevelGenerator.Instance == null || !LevelGenerator.Instance.Generated || !SemiFunc.RunIsLevel())
                && Time.realtimeSinceStartup < deadline)
                yield return null;
            // A null here can mean, for example, that no eligible volume existed or the level did
            // not include the generic preset. The ?. operators keep the message buildable without
            // a RunManager or current level.
            if (spawned == null || !spawned.gameObject.activeInHierarchy)
                { Fail("no active player spawned. Scene=" + SceneManager.GetActiveScene().name + ", level=" + RunManager.instance?.levelCurrent?.name); yield break; }
            ModelPreview.CaptureIfRequested(spawned, log);
            if (testEdward)
            {
                bool passed = false;
                // The lambda sets the flag only when CheckEdwardGrab reaches its end. On failure,
                // Fail has already requested quit, so Run simply stops.
                yield return CheckEdwardGrab(() => passed = true);
                if (!passed)
                    yield break;
            }
            if (testAudio)
            {
                yield return CheckAudio();
                if (!audioPassed)
                    yield break;
            }

            ExtractionPoint point = UnityEngine.Object.FindFirstObjectByType<ExtractionPoint>();
            if (point == null || RoundDirector.instance == null) {
                Fail("no native extraction point");
                yield break;
            }
            // AccessTools.Field also reaches non-public fields. The casts below treat the haul as
            // int and the price as float.
            FieldInfo current = AccessTools.Field(typeof(RoundDirector), "extractionPointCurrent");
            FieldInfo haul = AccessTools.Field(typeof(RoundDirector), "currentHaul");
            FieldInfo price = AccessTools.Field(typeof(ValuableObject), "dollarValueCurrent");

            deadline = Time.realtimeSinceStartup + 12f;
            // Triggers the native automatic first activation every half second until RoundDirector
            // reports a current extraction point, for up to 12 s.
            while (current.GetValue(RoundDirector.instance) == null && Time.realtimeSinceStartup < deadline) {
                point.ActivateTheFirstExtractionPointAutomaticallyWhenAPlayerLeaveTruck();
                yield return new WaitForSecondsRealtime(0.5f);
            }
            // The point the game actually activated replaces the one found by search, which may be
            // a different extraction point.
            point = current.GetValue(RoundDirector.instance) as ExtractionPoint;
            if (point == null) {
                Fail("native extraction point could not be activated");
                yield break;
            }

            // The float price is truncated toward zero, so 1234.9 becomes 1234, and the haul must
            // rise by exactly that amount. A price below 1 gives 0, which the loop below never
            // accepts.
            int expectedCredit = (int)(float)price.GetValue(spawned);
            int before = (int)haul.GetValue(RoundDirector.instance);
            Rigidbody body = spawned.GetComponent<Rigidbody>();
            // The item is moved through its Rigidbody, with velocities cleared and the body woken,
            // so physics drops it from 0.25 units above the platform.
            body.position = point.platform.position + Vector3.up * 0.25f;
            body.rotation = Quaternion.identity;
            body.linearVelocity = Vector3.zero;
            body.angularVelocity = Vector3.zero;
            body.WakeUp();
            log.LogInfo($"Probe: placed player on native platform at {body.position}, price={expectedCredit}, haul before={before}.");

            deadline = Time.realtimeSinceStartup + 15f;
            while (Time.realtimeSinceStartup < deadline) {
                yield return new WaitForSecondsRealtime(0.2f);
                int after = (int)haul.GetValue(RoundDirector.instance);
                // Both the exact difference and the item's own GameObject in dollarHaulList are
                // required, so an increase from other items alone does not pass.
                if (expectedCredit > 0 && after - before == expectedCredit && RoundDirector.instance.dollarHaulList.Contains(spawned.gameObject)) {
                    log.LogInfo($"Probe PASS: native quota credited {after - before}, haul {before} -> {after}.");
                    yield return FinishExtraction(point, price, haul);
                    yield break;
                }
            }
            Fail("native haul did not credit the player's current value");
        }

        /// <summary>
        /// Reads the completed-points count and the haul goal, moves other loot onto the platform
        /// until the haul reaches the goal, then waits up to 25 s for the count to rise with the
        /// tested item destroyed. It quits with code 0 only on that outcome.
        /// </summary>
        private static IEnumerator FinishExtraction(ExtractionPoint point, FieldInfo price, FieldInfo currentHaul)
        {
            RoundDirector director = RoundDirector.instance;
            FieldInfo completed = AccessTools.Field(typeof(RoundDirector), nameof(RoundDirector.extractionPointsCompleted));
            int before = (int)completed.GetValue(director);
            int goal = (int)AccessTools.Field(typeof(RoundDirector), nameof(RoundDirector.haulGoal)).GetValue(director);
            if (goal <= 0)
                { Fail("native quota target was unavailable"); yield break; }

            // Picks up to eight other valuables not already in the haul list, highest current
            // price first, skipping any without a Rigidbody.
            Rigidbody[] otherLoot = UnityEngine.Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None)
                .Where(item => item != spawned && !director.dollarHaulList.Contains(item.gameObject))
                .OrderByDescending(item => (float)price.GetValue(item))
                .Select(item => item.GetComponent<Rigidbody>())
                .Where(body => body != null)
                .Take(8)
                .ToArray();
            // Placement stops as soon as the haul reaches the goal, so fewer than eight items may
            // move. If all eight are placed and the goal is still short, the wait below times out.
            for (int index = 0; index < otherLoot.Length && (int)currentHaul.GetValue(director) < goal; index++)
            {
                Rigidbody body = otherLoot[index];
                // Angles step by π/4, so up to eight items form a ring of radius 1.2 around the
                // platform; index 2, for example, sits at π/2, straight along +Z, 0.45 units up.
                float angle = index * Mathf.PI / 4f;
                body.position = point.platform.position + new Vector3(Mathf.Cos(angle) * 1.2f, 0.45f, Mathf.Sin(angle) * 1.2f);
                body.rotation = Quaternion.identity;
                body.linearVelocity = Vector3.zero;
                body.angularVelocity = Vector3.zero;
                body.WakeUp();
                // The loop condition rereads the haul after each 0.36 s pause, so it sees credit
                // from the item just placed.
                yield return new WaitForSecondsRealtime(0.36f);
            }

            log.LogInfo($"Probe: added other level loot for the native extraction goal of {goal}; haul={(int)currentHaul.GetValue(director)}.");
            float deadline = Time.realtimeSinceStartup + 25f;
            while (Time.realtimeSinceStartup < deadline)
            {
                // Both conditions must hold: the completed counter has risen above its value on
                // entry, and the tested item reads as destroyed.
                if ((int)completed.GetValue(director) > before && spawned == null)
                {
                    log.LogInfo("Probe PASS: native extraction completed and consumed the player.");
                    Application.Quit(0);
                    yield break;
                }
                yield return new WaitForSecondsRealtime(0.25f);
            }
            Fail($"native extraction did not finish with the player consumed; haul={currentHaul.GetValue(director)}, goal={goal}.");
        }

        /// <summary>
        /// First validates the fixture: a Big volume type, no HeldPlayerSound, and lights off and
        /// silent. After the grab and 0.5 s of holding, it requires the item still held, lights on,
        /// a changed music sample, and a rotated spotlight. A dot product above 0.96, about 16°,
        /// counts as not rotated. It then releases and requires lights and music off, and calls
        /// pass only after every step succeeds.
        /// </summary>
        private static IEnumerator CheckEdwardGrab(Action pass)
        {
            PhysGrabber grabber = PhysGrabber.instance;
            PhysGrabObject grabObject = spawned.GetComponent<PhysGrabObject>();
            HeldEdwardLights lights = spawned.GetComponent<HeldEdwardLights>();
            if (grabber == null || grabObject == null || spawned.volumeType != ValuableVolume.Type.Big ||
                spawned.GetComponent<HeldPlayerSound>() != null || lights == null ||
                !lights.MatchesState(false) || lights.MusicPlaying)
                { Fail("Edward grab fixture is invalid"); yield break; }

            AimNativeGrab(grabber, grabObject);
            float deadline = Time.realtimeSinceStartup + 1.5f;
            while (!grabObject.playerGrabbing.Contains(grabber) && Time.realtimeSinceStartup < deadline) yield return null;
            if (grabObject.playerGrabbing.Contains(grabber))
            {
                // Waiting for end of frame lets rendering finish before the capture.
                yield return new WaitForEndOfFrame();
                ModelPreview.CaptureScreen("edward-flash-in-game");
            }
            deadline = Time.realtimeSinceStartup + 2f;
            while (grabObject.playerGrabbing.Contains(grabber) && !lights.MusicPlaying && Time.realtimeSinceStartup < deadline) yield return null;
            // The sample and direction are recorded once music starts, or after the 2 s wait, and
            // compared 0.5 s later.
            int firstSample = lights.MusicSample;
            Vector3 firstDirection = lights.SpotlightDirection;
            yield return new WaitForSecondsRealtime(0.5f);
            if (!grabObject.playerGrabbing.Contains(grabber) || !lights.MatchesState(true) ||
                !lights.MusicPlaying || lights.MusicSample == firstSample ||
                Vector3.Dot(lights.SpotlightDirection, firstDirection) > 0.96f)
                { driveGrabInput = false; Fail("Edward did not stay held with active music, rotation and lights"); yield break; }
            yield return new WaitForEndOfFrame();
            ModelPreview.CaptureScreen("edward-spotlights-in-game");
            // Cleared before ReleaseObject so HoldGrabInput stops reporting held input and the
            // release can take effect.
            driveGrabInput = false;

            grabber.ReleaseObject();
            yield return new WaitForSecondsRealtime(0.5f);
            if (grabObject.playerGrabbing.Contains(grabber) || !lights.MatchesState(false) || lights.MusicPlaying)
                { Fail("Edward did not release with the lights and music off"); yield break; }
            log.LogInfo($"Probe PASS: native grab and release of Edward plush. {ValuableVolume.Type.Big} slot, music, rotating spotlights and sparkles verified.");
            pass();
        }

        /// <summary>
        /// Teleports the item 1.5 units ahead of the camera's override transform, zeroes its
        /// velocities, and syncs transforms so physics sees the new pose before OverrideGrab runs.
        /// driveGrabInput is set before the grab, and clearing it is left to the callers.
        /// </summary>
        private static void AimNativeGrab(PhysGrabber grabber, PhysGrabObject grabObject)
        {
            Transform aim = grabber.playerAvatar.localCamera.GetOverrideTransform();
            Rigidbody body = spawned.GetComponent<Rigidbody>();
            grabObject.Teleport(aim.position + aim.forward * 1.5f, Quaternion.identity);
            body.linearVelocity = Vector3.zero;
            body.angularVelocity = Vector3.zero;
            Physics.SyncTransforms();
            driveGrabInput = true;
            grabber.OverrideGrab(grabObject, 0.35f, false);
        }

        /// <summary>
        /// Grabs the item and, while holding, requires continuous 3D playback, detects a clip wrap,
        /// and optionally watches a monster approach. After release it requires silence, no new
        /// noise events, at least two events while held, and a loop outside monster mode. It sets
        /// audioPassed only when everything succeeds.
        /// </summary>
        private static IEnumerator CheckAudio()
        {
            PhysGrabber grabber = PhysGrabber.instance;
            PhysGrabObject grabObject = spawned.GetComponent<PhysGrabObject>();
            HeldPlayerSound audio = spawned.GetComponent<HeldPlayerSound>();
            if (grabber == null || audio == null || Plugin.Melody == null || audio.IsPlaying)
                { Fail("audio fixture not ready or playing before grab"); yield break; }
            yield return new WaitForSecondsRealtime(2f);

            // The original pose is restored after the hold only in monster mode, the only branch
            // that moves the player.
            Vector3 originalPlayerPosition = PlayerController.instance.rb.position;
            Quaternion originalPlayerRotation = PlayerController.instance.rb.rotation;
            if (testMonster)
            {
                if (!MonsterProbe.MovePlayerIntoLevel(grabber))
                    { Fail("no connected floor outside the truck for the monster fixture"); yield break; }
                yield return new WaitForSecondsRealtime(0.5f);
            }

            Transform aim = grabber.playerAvatar.localCamera.GetOverrideTransform();

            MonsterProbe monster = testMonster ? MonsterProbe.PlaceListener(aim, spawned.transform, log) : null;
            if (testMonster && monster == null)
                { Fail("could not prepare a native monster within hearing range"); yield break; }

            AimNativeGrab(grabber, grabObject);

            float deadline = Time.realtimeSinceStartup + 1.5f;
            // The wait also requires timeSamples above zero, so playback has actually advanced and
            // is not merely flagged as playing.
            AudioSource source = spawned.transform.Find("Pingi speaker").GetComponent<AudioSource>();
            while ((!grabObject.playerGrabbing.Contains(grabber) || !audio.IsPlaying || source.timeSamples == 0) && Time.realtimeSinceStartup < deadline) yield return null;
            // A spatialBlend of exactly 1 means the source plays fully in 3D.
            if (!grabObject.playerGrabbing.Contains(grabber) || !audio.IsPlaying || source.spatialBlend != 1f)
                { driveGrabInput = false; Fail("native ray did not establish a sustained grab and start 3D playback"); yield break; }

            // The monster window can be far shorter than the plush loop, while the
            // lifecycle window still needs to observe a natural clip-end loop.
            float holdSeconds = testMonster ? 9f : source.clip.length + 3f;
            float started = Time.realtimeSinceStartup;
            int previousSample = source.timeSamples;
            bool looped = false;
            bool captured = false;
            // Every frame re-verifies the grab and playback. In monster mode the loop ends early
            // once the monster has closed 1 m and at least two noise events have arrived.
            while (Time.realtimeSinceStartup - started < holdSeconds)
            {
                if (!grabObject.playerGrabbing.Contains(grabber) || !audio.IsPlaying)
                    { driveGrabInput = false; Fail($"grab or playback interrupted after {Time.realtimeSinceStartup - started:F2}s, held={grabObject.playerGrabbing.Contains(grabber)}, playing={audio.IsPlaying}, monster approach={monster?.Approach:F2}m."); yield break; }
                int sample = source.timeSamples;
                // A wrap counts when the previous sample lay in the last 10% and the current one
                // in the first 10%. With 100000 samples, for example, 95000 followed by 2000 sets
                // looped.
                looped |= previousSample > source.clip.samples * 0.9f && sample < source.clip.samples * 0.1f;
                previousSample = sample;
                monster?.ObserveApproach();
                if (monster != null && monster.Approach >= 1f && noiseEvents >= 2) break;
                // At most one game-frame capture, taken once 0.8 s of holding has passed.
                if (ModelPreview.Requested && !captured && Time.realtimeSinceStartup - started >= 0.8f)
                {
                    yield return new WaitForEndOfFrame();
                    ModelPreview.CaptureGameFrame(spawned, log);
                    captured = true;
                }
                yield return null;
            }

            float heldSeconds = Time.realtimeSinceStartup - started;
            // Snapshotted before release; the check after the 1.2 s wait requires no further
            // events, showing noise stops with the grab.
            int noiseWhileHeld = noiseEvents;
            driveGrabInput = false;
            if (grabObject.playerGrabbing.Contains(grabber))
            {
                grabber.ReleaseObject();
            }
            if (testMonster)
            {
                grabber.playerAvatar.Spawn(originalPlayerPosition, originalPlayerRotation);
            }
            yield return new WaitForSecondsRealtime(1.2f);

            // Fails if the item is still held, audio still plays, noise continued after release,
            // fewer than two events arrived while held, or, outside monster mode, no loop wrap was
            // seen.
            if (grabObject.playerGrabbing.Contains(grabber) || audio.IsPlaying || noiseEvents != noiseWhileHeld || !(noiseWhileHeld >= 2) || (!testMonster && !looped))
                { Fail($"audio or noise lifecycle mismatch: playing after release={audio.IsPlaying}, looped={looped}, noise={noiseWhileHeld}/{noiseEvents}."); yield break; }
            if (monster != null && (!monster.HeardPlayer || monster.Approach < 1f))
                { Fail($"native monster approach was not observed: heard={monster.HeardPlayer}, distance closed={monster.Approach:F2}m."); yield break; }
            log.LogInfo($"Probe PASS: native grab started the 3D clip; playback sustained for {heldSeconds:F2}s, looped={looped}, {noiseWhileHeld} AI noise events; release stopped both.");
            if (monster != null)
            {
                log.LogInfo($"Probe PASS: native monster '{monster.Name}' moved {monster.Approach:F2}m closer to the investigation position.");
            }
            audioPassed = true;
        }

        /// <summary>
        /// Logs an error and requests quit with exit code 1. Callers end their coroutine right
        /// after calling it.
        /// </summary>
        private static void Fail(string reason)
        {
            log.LogError("Probe FAIL: " + reason);
            Application.Quit(1);
        }
    }
}
