/*
 * Reopens a cooking station's menu after a dish finishes, shortens the result display, and lets
 * the local player walk while a crafting menu is open. MenuReturn waits two frames and then calls
 * Interact on the station again. During that call it exposes the dish to preselect through
 * TakeSelect and sets ForcingKey. ResultSkip counts down the result display, ends it early on a
 * click or Space, and keeps a short Blocking window that SetControlsPrefix reads. MenuWalk keeps a
 * list of open CraftingMenu objects and uses Harmony patches so input, movement and attack state
 * follow that list. Patch must run before Register, because the first Register calls ReorderLast
 * to move these patches behind other owners' patches.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace CookingQTE
{
    // Yemek bitince aynı istasyonun menüsünü, aynı yemek seçili olarak
    // yeniden açar.
    internal static class MenuReturn
    {
        /// <summary>
        /// Reopen yields this many empty frames before any of its checks, so the station, the
        /// player and the open windows are examined two frames after Request.
        /// </summary>
        private const int WaitFrames = 2;

        /// <summary>
        /// Stays null until Bind runs, and Request treats null the same as off.
        /// </summary>
        public static ConfigEntry<bool> KeepOpen;

        /// <summary>
        /// True only while Reopen's Interact call runs, and read through ForcingKey; the finally
        /// block clears it even when Interact throws.
        /// </summary>
        private static bool _forceKey;
        /// <summary>
        /// Holds the dish to preselect during the reopening Interact call, and TakeSelect hands it
        /// out exactly once.
        /// </summary>
        private static string _select;
        private static Runner _runner;

        /// <summary>
        /// Set by NoteCancel, and cleared either by the next Request, which then skips one reopen,
        /// or by TakeSelect.
        /// </summary>
        private static bool _cancelled;

        public static bool ForcingKey { get { return _forceKey; } }

        public static void NoteCancel()
        {
            _cancelled = true;
        }

        public static void Bind(ConfigFile cfg)
        {
            KeepOpen = cfg.Bind("1 - General", "KeepMenuOpen", true,
                "After a dish is done, open the Chef's Kiss menu of the same station again, " +
                "with the same dish selected. Off: the menu closes after every dish.");
        }

        public static void Request(UnityEngine.Component station, Player player, string dishPrefab)
        {
            try
            {
                // The cancel check comes before the config check, so a noted cancel is consumed
                // even when KeepOpen is off.
                if (_cancelled) { _cancelled = false; return; }
                if (KeepOpen == null || !KeepOpen.Value) return;
                if (station == null || player == null) return;

                // A static class cannot host coroutines, so a hidden GameObject carrying Runner is
                // created on the first request. DontDestroyOnLoad keeps that object across scene
                // loads.
                if (_runner == null)
                {
                    GameObject go = new GameObject("CookingQTE_MenuReturn");
                    UnityEngine.Object.DontDestroyOnLoad(go);
                    _runner = go.AddComponent<Runner>();
                }

                // Each request starts its own coroutine, so two requests made close together would
                // each try to reopen the menu.
                _runner.StartCoroutine(Reopen(station, player, dishPrefab));
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogWarning("[ChefsKiss] Menü yeniden açılamadı: " + e.Message);
            }
        }

        private static IEnumerator Reopen(UnityEngine.Component station, Player player, string dishPrefab)
        {
            for (int i = 0; i < WaitFrames; i++) yield return null;

            // Unity's overloaded equality makes a destroyed component compare equal to null, so a
            // station removed during the wait stops the reopen here.
            if (station == null || player == null) yield break;
            if (player != Player.m_localPlayer || player.IsDead()) yield break;
            if (PlayerAnim.Gone(player)) yield break;
            if (Safety.TooFar(player, station)) yield break;

            // Yemek biterken başka bir pencere açılmış olabilir —
            // minimap dahil.
            if (InventoryGui.IsVisible() || Menu.IsVisible() ||
                Minimap.IsOpen()) yield break;
            // Covers the mod's own minigame and cooking windows, which the game's visibility
            // checks above do not see.
            if (AnyWindowOpen()) yield break;

            // The station may implement Interactable itself or carry it as a separate component.
            Interactable interactable = station as Interactable ??
                                        station.GetComponent<Interactable>();
            if (interactable == null) yield break;

            // Both values are set before Interact so that code running inside the interaction can
            // read them; they are reset right after, so later ordinary interactions see neither.
            _select = dishPrefab;
            _forceKey = true;
            try
            {
                interactable.Interact(player, false, false);
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogWarning("[ChefsKiss] Menü yeniden açılamadı: " + e.Message);
            }
            finally
            {
                _forceKey = false;
                _select = null;
            }
        }

        /// <summary>
        /// Returns true if the scene holds at least one object of any of these five controller
        /// types. Calls without a FindObjectsInactive argument count only active objects.
        /// </summary>
        internal static bool AnyWindowOpen()
        {
            return UnityEngine.Object.FindObjectsByType<CauldronUIController>(
                       FindObjectsSortMode.None).Length != 0 ||
                   UnityEngine.Object.FindObjectsByType<OvenUIController>(
                       FindObjectsSortMode.None).Length != 0 ||
                   UnityEngine.Object.FindObjectsByType<BlowFireController>(
                       FindObjectsSortMode.None).Length != 0 ||
                   UnityEngine.Object.FindObjectsByType<FireSpitController>(
                       FindObjectsSortMode.None).Length != 0 ||
                   UnityEngine.Object.FindObjectsByType<CookingUIController>(
                       FindObjectsSortMode.None).Length != 0;
        }

        /// <summary>
        /// Also clears _cancelled, so a cancel noted before a menu opened cannot swallow a later
        /// reopen. For example, after Reopen stores "X", the first call returns "X" and the second
        /// returns null.
        /// </summary>
        public static string TakeSelect()
        {
            _cancelled = false;
            string dish = _select;
            _select = null;
            return dish;
        }

        /// <summary>
        /// An empty behaviour that serves only as the host for Reopen coroutines.
        /// </summary>
        private class Runner : MonoBehaviour { }
    }

    // Yemek sonucu gösterilirken tıklama ya da Space ile bekleme atlanır;
    // bekleme sırasında ve biraz sonrasında oyun girdisi bastırılır.
    internal class ResultSkip
    {
        /// <summary>
        /// Clicks within 0.4 s of this instance's construction do not skip the result; the time is
        /// measured from _start, not from the start of each Wait.
        /// </summary>
        private const float Grace = 0.4f;
        /// <summary>
        /// Blocking stays true this long after the last Wait frame, or after a guarded held click
        /// is released.
        /// </summary>
        private const float BlockTail = 0.2f;

        /// <summary>
        /// Static, so it is shared by all instances. While it is set, Blocking is true for as long
        /// as the left mouse button is held.
        /// </summary>
        private static bool _holdGuard;
        /// <summary>
        /// Per instance: once a skip happens, every later Wait on the same object hides the
        /// showcase and returns at once, collapsing a chain of waits.
        /// </summary>
        private bool _skipped;
        /// <summary>
        /// Starts at -1, so Blocking is false until something sets a deadline, because Time.time is
        /// never negative.
        /// </summary>
        private static float _blockUntil = -1f;

        public static void GuardHeldClick() { _holdGuard = true; }

        public static bool Blocking
        {
            get
            {
                if (_holdGuard)
                {
                    if (Input.GetMouseButton(0)) return true;
                    _holdGuard = false;
                    // Mathf.Max keeps any later deadline already set by Wait. For example, a
                    // release at 10.0 s blocks input until at least 10.2 s.
                    _blockUntil = Mathf.Max(_blockUntil, Time.time + BlockTail);
                }
                return Time.time < _blockUntil;
            }
        }

        public bool Skipped { get { return _skipped; } }

        /// <summary>
        /// Bekleyen süreyi geri sayar; Grace'ten sonra oyuncu tıklarsa ya da
        /// Space'e basarsa bitirir ve vitrini kapatır.
        /// </summary>
        public IEnumerator Wait(float seconds)
        {
            if (_skipped)
            {
                ResultShowcase.HideAll();
                yield break;
            }

            // If seconds is zero or less, the loop never runs and the Blocking deadline is not
            // refreshed.
            float t = 0f;
            while (t < seconds)
            {
                // Refreshed every frame, so input stays blocked until BlockTail after the final
                // frame. For example, a wait ending at 5.0 s blocks until about 5.2 s.
                _blockUntil = Time.time + BlockTail;

                if (Time.time - _start > Grace)
                {
                    // GetMouseButtonDown is true only on the frame the button goes down, so a
                    // button still held from the minigame does not count as a skip.
                    if (Input.GetMouseButtonDown(0) ||
                        Pad.KeyDown(KeyCode.Space))
                    {
                        _skipped = true;
                        ResultShowcase.HideAll();
                        yield break;
                    }
                }

                // The condition is checked before the scaled deltaTime is added, so the last frame
                // can overshoot seconds slightly.
                t += Time.deltaTime;
                yield return null;
            }
        }

        /// <summary>
        /// The field initializer runs at construction, so the Grace period counts from new
        /// ResultSkip().
        /// </summary>
        private readonly float _start = Time.time;
    }

    // Menü açıkken yürüyebilme.
    internal static class MenuWalk
    {
        // --- yama ---
        private static bool _moveOk;
        /// <summary>
        /// Set when either the InInventoryEtc postfix or the SetControls prefix is installed.
        /// Active requires both this and _moveOk.
        /// </summary>
        private static bool _attackGuard;
        private static bool _reported;
        /// <summary>
        /// Makes ReorderLast do its work only once per session, no matter how often Register calls
        /// it.
        /// </summary>
        private static bool _reordered;

        /// <summary>
        /// Filled by CaptureMovePrefix. _menuMoveSet is true only between that capture and
        /// LockMovePrefix within the same SetControls call.
        /// </summary>
        private static Vector3 _menuMove;
        private static bool _menuMoveSet;
        private static bool _restoreLogged;
        private static bool _skipLogged;

        /// <summary>
        /// The last captured movement, paired with _walkFrame, which WalkPrefix reads on the
        /// following frames.
        /// </summary>
        private static Vector3 _walkMove;

        private static bool _walkLogged;

        // --- API ---
        public static void Register(CraftingMenu m)
        {
            // Null and duplicate menus are ignored. Because of the _reordered guard, only the
            // first call reorders patches.
            if (m != null && !_open.Contains(m)) _open.Add(m);
            ReorderLast();
        }

        public static void Unregister(CraftingMenu m)
        {
            _open.Remove(m);
        }

        /// <summary>
        /// Unlike Active, this ignores config and patch state and never prunes entries from the
        /// list.
        /// </summary>
        public static bool AnyMenuOpen
        {
            get
            {
                for (int i = _open.Count - 1; i >= 0; i--)
                {
                    CraftingMenu m = _open[i];
                    if (m != null && m.Root != null && m.Root.activeInHierarchy) return true;
                }
                return false;
            }
        }

        public static bool Active
        {
            get
            {
                // Walking in menus stays off unless the TakeInput patch and at least one guard
                // patch were installed.
                if (!_moveOk || !_attackGuard) return false;
                if (Plugin.WalkInMenu == null || !Plugin.WalkInMenu.Value) return false;
                if (Pad.Mode) return false;
                if (Player.m_localPlayer == null) return false;

                for (int i = _open.Count - 1; i >= 0; i--)
                {
                    CraftingMenu m = _open[i];
                    // Destroyed menus are pruned here; iterating backwards keeps RemoveAt from
                    // skipping the next entry.
                    if (m == null || m.Root == null) { _open.RemoveAt(i); continue; }
                    if (m.Root.activeInHierarchy) return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Each patch sits in its own try block, so one failure leaves the others installed; the
        /// resulting flags decide whether Active can ever be true.
        /// </summary>
        public static void Patch(Harmony harmony)
        {
            try
            {
                // DeclaredOnly excludes inherited methods, and every TakeInput overload that
                // returns bool gets the postfix.
                MethodInfo[] all = typeof(PlayerController).GetMethods(
                    BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public |
                    BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                foreach (MethodInfo m in all)
                {
                    if (m.Name != "TakeInput") continue;
                    if (m.ReturnType != typeof(bool)) continue;
                    HarmonyMethod hm = new HarmonyMethod(typeof(MenuWalk), nameof(TakeInputPostfix), null) { priority = Priority.Last };
                    harmony.Patch(m, postfix: hm);
                    _moveOk = true;
                }
            }
            catch (Exception e)
            {
                // A failure on any overload turns walking off entirely, even if earlier overloads
                // were already patched.
                _moveOk = false;
                Jotunn.Logger.LogWarning("[ChefsKiss] Menüde yürüme kurulamadı (TakeInput): " + e.Message);
            }

            bool inv = false;
            try
            {
                MethodInfo m = AccessTools.Method(typeof(PlayerController), "InInventoryEtc");
                if (m != null)
                {
                    HarmonyMethod hm = new HarmonyMethod(typeof(MenuWalk), nameof(TrueWhenActive), null);
                    harmony.Patch(m, postfix: hm);
                    inv = true;
                }
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogWarning("[ChefsKiss] Menüde yürüme: InInventoryEtc yaması kurulamadı: " + e.Message);
            }

            bool guard = false;
            try
            {
                MethodInfo setControls = AccessTools.Method(typeof(Player), "SetControls");
                if (setControls != null)
                {
                    HarmonyMethod hm = new HarmonyMethod(typeof(MenuWalk),
                        nameof(SetControlsPrefix), null) { priority = Priority.Last };
                    harmony.Patch(setControls, prefix: hm);
                    guard = true;

                    try
                    {
                        // This sits inside the SetControls branch, so LockMovePrefix is only tried
                        // once SetControlsPrefix has been installed.
                        harmony.Patch(setControls,
                            prefix: new HarmonyMethod(typeof(MenuWalk),
                                nameof(LockMovePrefix), null) { priority = Priority.Last });
                    }
                    catch (Exception e)
                    {
                        Jotunn.Logger.LogWarning("[ChefsKiss] Mini-oyunda yürüme kilidi " +
                                                 "kurulamadı: " + e.Message);
                    }

                    try
                    {
                        // Priority.First runs this before LockMovePrefix at Priority.Last, so the
                        // movement is recorded before any later mod can change it.
                        harmony.Patch(setControls,
                            prefix: new HarmonyMethod(typeof(MenuWalk),
                                nameof(CaptureMovePrefix), null) { priority = Priority.First });
                    }
                    catch (Exception e)
                    {
                        Jotunn.Logger.LogWarning("[ChefsKiss] Menüde yürüme yönü kaydı " +
                                                 "kurulamadı: " + e.Message);
                    }
                }
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogWarning("[ChefsKiss] Menüde yürüme: SetControls yaması kurulamadı: " + e.Message);
            }

            try
            {
                MethodInfo walk = AccessTools.Method(typeof(Character), "UpdateWalking");
                // WalkPrefix writes m_moveDir by reflection, so it is installed only when that
                // field was found.
                if (walk != null && MoveDirField != null)
                {
                    harmony.Patch(walk, prefix: new HarmonyMethod(typeof(MenuWalk),
                        nameof(WalkPrefix), null) { priority = Priority.Last });
                }
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogWarning("[ChefsKiss] Menüde yürüme: UpdateWalking yaması kurulamadı: " + e.Message);
            }

            _attackGuard = inv || guard;

            try
            {
                MethodInfo ml = AccessTools.Method(typeof(Player), "SetMouseLook");
                if (ml != null)
                {
                    // Uses default priority, and ReorderLast does not move it, nor
                    // CaptureMovePrefix.
                    harmony.Patch(ml, prefix: new HarmonyMethod(typeof(MenuWalk),
                        nameof(MouseLookPrefix)));
                }
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogWarning("[ChefsKiss] Menüde yürüme: SetMouseLook yaması kurulamadı: " + e.Message);
            }

            Log.Info("[ChefsKiss] Menüde yürüme: yürüme=" + _moveOk +
                     " envanter=" + inv + " denetim=" + guard +
                     (_moveOk && _attackGuard
                          ? " (hazır)"
                          : " (KAPALI: menü eskisi gibi hareketsiz)"));
        }

        /// <summary>
        /// Yamalarımız diğer modların yamalarından SONRA çalışsın diye
        /// bir kez yeniden sıralanır.
        /// </summary>
        public static void ReorderLast()
        {
            if (_reordered) return;
            _reordered = true;

            // The instance carries the plugin's id, so Unpatch can remove patches this plugin
            // installed.
            Harmony h = new Harmony(Plugin.PluginGUID);
            int reordered = 0;

            MethodInfo[] all = typeof(PlayerController).GetMethods(
                BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public |
                BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
            foreach (MethodInfo m in all)
            {
                if (m.Name != "TakeInput") continue;
                if (m.ReturnType != typeof(bool)) continue;
                reordered += Again(h, m, nameof(TakeInputPostfix), false) ? 1 : 0;
            }

            // AccessTools.Method may return null here, and Again returns false for a null target.
            reordered += Again(h, AccessTools.Method(typeof(PlayerController),
                "InInventoryEtc"), nameof(TrueWhenActive), false) ? 1 : 0;

            MethodInfo setControls = AccessTools.Method(typeof(Player),
                "SetControls");
            reordered += Again(h, setControls, nameof(SetControlsPrefix),
                true) ? 1 : 0;
            reordered += Again(h, setControls, nameof(LockMovePrefix),
                true) ? 1 : 0;

            reordered += Again(h, AccessTools.Method(typeof(Character),
                "UpdateWalking"), nameof(WalkPrefix), true) ? 1 : 0;

            Log.Info("[ChefsKiss] Yürüme/kontrol yamaları diğer modlardan " +
                     "sonraya alındı: " + reordered);
        }

        /// <summary>
        /// Başka modların yaması varsa bizim yamamızı kaldırıp onlardan
        /// sonra çalışacak şekilde yeniden kurar.
        /// </summary>
        private static bool Again(Harmony h, MethodBase target, string ours, bool prefix)
        {
            // Collects the owners of the other patches of the same kind. With none it leaves the
            // order alone; otherwise it reinstalls our patch with after set to those owners. For
            // example, prefixes from owners A and B give after = [A, B], so Harmony runs ours
            // after both.
            if (target == null) return false;
            try
            {
                MethodInfo m = AccessTools.Method(typeof(MenuWalk), ours);
                Patches info = Harmony.GetPatchInfo(target);
                if (m == null || info == null) return false;

                HashSet<string> others = new HashSet<string>();
                foreach (Patch p in (prefix ? info.Prefixes : info.Postfixes))
                {
                    // Entries owned by this plugin and the method being moved are left out of the
                    // owner list.
                    if (p.owner != Plugin.PluginGUID && p.PatchMethod != m)
                        others.Add(p.owner);
                }
                if (others.Count == 0) return false;

                h.Unpatch(target, m);

                HarmonyMethod hm = new HarmonyMethod(m)
                {
                    priority = Priority.Last,
                    after = new List<string>(others).ToArray()
                };
                if (prefix) h.Patch(target, prefix: hm);
                else h.Patch(target, postfix: hm);
                return true;
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogWarning("[ChefsKiss] Yama sırası değiştirilemedi (" + ours + "): " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// While Safety.Locked holds and walking is off, input is denied outright. Otherwise the
        /// postfix only turns a false result into true while walking is active.
        /// </summary>
        private static void TakeInputPostfix(ref bool __result)
        {
            if (Safety.Locked && !Active) { __result = false; return; }
            if (__result || !Active) return;
            try
            {
                // The pause menu, console, chat focus or minimap keep input off; any exception
                // leaves the result false.
                if (Menu.IsVisible() || Console.IsVisible()) return;
                if (Chat.instance != null && Chat.instance.HasFocus()) return;
                if (Minimap.IsOpen()) return;
            }
            catch { return; }

            __result = true;
            if (!_reported)
            {
                _reported = true;
                Log.Info("[ChefsKiss] Menüde yürüme çalışıyor");
            }
        }

        /// <summary>
        /// Reports true while Active and leaves the original result unchanged otherwise.
        /// </summary>
        private static void TrueWhenActive(ref bool __result)
        {
            if (Active) __result = true;
        }

        /// <summary>
        /// Works in three tiers. Active or Safety.Locked clears every attack, block, jump and dodge
        /// flag. Blocking alone clears only the attacks and jump, leaving block and dodge
        /// untouched.
        /// </summary>
        private static void SetControlsPrefix(Player __instance,
            ref bool attack, ref bool attackHold, ref bool secondaryAttack,
            ref bool secondaryAttackHold, ref bool block, ref bool blockHold,
            ref bool jump, ref bool dodge)
        {
            if (__instance != Player.m_localPlayer) return;
            if (Active)
            {
                attack = attackHold = secondaryAttack = secondaryAttackHold = false;
                block = blockHold = jump = dodge = false;
                return;
            }
            if (Safety.Locked)
            {
                attack = attackHold = secondaryAttack = secondaryAttackHold = false;
                block = blockHold = jump = dodge = false;
                return;
            }
            if (ResultSkip.Blocking)
            {
                attack = attackHold = secondaryAttack = secondaryAttackHold = false;
                jump = false;
            }
        }

        /// <summary>
        /// At Priority.Last this sees what earlier prefixes did. While Active, it undoes a skip of
        /// the original method and restores the captured movement; when only Locked, it zeroes the
        /// movement argument.
        /// </summary>
        private static void LockMovePrefix(Player __instance, object[] __args,
                                           ref bool __runOriginal)
        {
            if (__instance != Player.m_localPlayer) return;
            if (Active)
            {
                if (!__runOriginal)
                {
                    __runOriginal = true;
                    if (!_skipLogged)
                    {
                        _skipLogged = true;
                        Log.Info("[ChefsKiss] Menüde yürüme: başka bir mod " +
                                 "oyuncu kontrollerini durdurmuştu, " +
                                 "menü açıkken yeniden açıldı");
                    }
                }

                if (_menuMoveSet && __args != null && __args.Length > 0)
                {
                    object a = __args[0];
                    if (a is Vector3)
                    {
                        Vector3 now = (Vector3)a;
                        // For example, if (0,0,1) was captured and another prefix set the vector
                        // to zero, the captured (0,0,1) is written back into the argument.
                        if (now != _menuMove)
                        {
                            __args[0] = _menuMove;
                            if (!_restoreLogged)
                            {
                                _restoreLogged = true;
                                Log.Info("[ChefsKiss] Menüde yürüme: başka bir " +
                                         "mod yürümeyi sıfırlamıştı, geri verildi");
                            }
                        }
                    }
                }
                // Cleared so the next SetControls call cannot reuse this capture.
                _menuMoveSet = false;
                return;
            }
            if (!Safety.Locked) return;

            if (__args != null && __args.Length > 0 && __args[0] is Vector3)
                __args[0] = Vector3.zero;
        }

        private static void CaptureMovePrefix(Player __instance, object[] __args)
        {
            // Cleared first, so when walking is off LockMovePrefix never restores a stale vector.
            _menuMoveSet = false;
            if (__instance != Player.m_localPlayer || !Active) return;
            if (__args == null || __args.Length <= 0) return;
            object a = __args[0];
            if (!(a is Vector3)) return;
            Vector3 v = (Vector3)a;
            _menuMove = v;
            _menuMoveSet = true;

            _walkMove = v;
            _walkFrame = Time.frameCount;
        }

        /// <summary>Yerel hareket yönünü m_lookYaw ile, o yoksa kameranın
        /// yatay yönüyle dünya yönüne çevirir.</summary>
        private static Vector3 ToWorld(Character c, Vector3 local)
        {
            try
            {
                // The cast happens only when the field really is a Quaternion; any failure falls
                // through to the camera.
                if (LookYawField != null &&
                    LookYawField.FieldType == typeof(Quaternion))
                    return (Quaternion)LookYawField.GetValue(c) * local;
            }
            catch { }

            Transform cam = GameCamera.instance != null
                ? GameCamera.instance.transform
                : null;
            if (cam == null) return Vector3.zero;

            // The camera's forward vector is flattened to the horizontal plane. For example,
            // (0,-0.6,0.8) becomes (0,0,1), so a local (0,0,1) maps to world (0,0,1). A camera
            // looking straight down yields zero, and the caller then does nothing.
            Vector3 fwd = cam.forward;
            fwd.y = 0f;
            if (fwd.sqrMagnitude < 0.0001f) return Vector3.zero;
            return Quaternion.LookRotation(fwd.normalized, Vector3.up) * local;
        }

        private static void WalkPrefix(Character __instance)
        {
            try
            {
                if (__instance != Player.m_localPlayer || !Active) return;
                if (MoveDirField == null) return;
                // Uses a capture for at most two frames. For example, a capture from frame 100
                // applies through frame 102 and is ignored at 103; the initial -10 disables it at
                // startup.
                if (Time.frameCount - _walkFrame > 2) return;
                if (_walkMove.sqrMagnitude < 0.0001f) return;

                Vector3 want = ToWorld(__instance, _walkMove);
                if (want.sqrMagnitude < 0.0001f) return;

                // The field is left alone when it already matches, so the log line fires only on a
                // real change.
                if (((Vector3)MoveDirField.GetValue(__instance) - want).sqrMagnitude < 0.0001f)
                    return;

                MoveDirField.SetValue(__instance, want);
                if (!_walkLogged)
                {
                    _walkLogged = true;
                    Log.Info("[ChefsKiss] Menüde yürüme: yürüme yönü uygulanmadan " +
                             "önce başka bir modca değiştirilmişti, geri konuldu");
                }
            }
            catch { }
        }

        private static void MouseLookPrefix(Player __instance, ref Vector2 mouseLook)
        {
            // Zeroing the look input keeps the camera still while the cursor is used in the menu.
            if (__instance == Player.m_localPlayer && Active) mouseLook = Vector2.zero;
        }

        private static readonly List<CraftingMenu> _open = new List<CraftingMenu>();

        /// <summary>
        /// Null when the field is missing; in that case WalkPrefix is never installed.
        /// </summary>
        private static readonly FieldInfo MoveDirField =
            AccessTools.Field(typeof(Character), "m_moveDir");

        private static int _walkFrame = -10;

        private static readonly FieldInfo LookYawField =
            AccessTools.Field(typeof(Player), "m_lookYaw");
    }
}
