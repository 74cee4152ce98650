/*
 * Helpers that steer the local player's body and animation from outside the game's own code, plus
 * a guard that freezes or hides the player's cape. PlayerAnim reads and writes private Character
 * and Player members through reflection, and most of its methods swallow exceptions so that a
 * missing member becomes a no-op or a default result. Choices scans the scene's prefabs for
 * crafting stations and collects their distinct animation values. CapeGuard records every
 * component it changes so that Undo can restore exactly those; Tick is meant to be called
 * repeatedly and acts only when the configured mode changes.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CookingQTE
{
    internal static class PlayerAnim
    {
        /// <summary>
        /// Animator fizik adımında mı güncelleniyor?
        /// </summary>
        public static bool UpdatesInPhysics(Animator a)
        {
            // Returns true only for a non-null animator in AnimatePhysics mode; null gives false.
            return a != null && a.updateMode == AnimatorUpdateMode.AnimatePhysics;
        }

        /// <summary>
        /// These handles are looked up once, when the class is first used. Any of them is null if
        /// the member does not exist, and each use checks for that.
        /// </summary>
        private static readonly FieldInfo ZAnimField = AccessTools.Field(typeof(Character), "m_zanim");
        private static readonly FieldInfo BodyField = AccessTools.Field(typeof(Character), "m_body");
        private static readonly FieldInfo LookYawField = AccessTools.Field(typeof(Player), "m_lookYaw");
        private static readonly FieldInfo LookDirField = AccessTools.Field(typeof(Character), "m_lookDir");

        /// <summary>IsSitting yansımayla çağrılır; bulunamazsa false döner.</summary>
        public static bool IsSitting(Player p)
        {
            if (p == null) return false;
            try
            {
                // The lookup uses the runtime type, so a method declared on a subclass is also
                // found; anything other than a parameterless method yields false.
                MethodInfo mi = AccessTools.Method(p.GetType(), "IsSitting");
                if (mi == null || mi.GetParameters().Length != 0) return false;
                return (bool)mi.Invoke(p, null);
            }
            catch { return false; }
        }

        public static bool Gone(Player p)
        {
            // A null or dead player, or one that is no longer the local player, counts as gone. An
            // exception also counts as gone, so callers stop instead of acting on a broken player.
            if (p == null) return true;
            try { return p.IsDead() || Player.m_localPlayer != p; }
            catch { return true; }
        }

        public static void Face(Player p, Vector3 dir)
        {
            if (p == null) return;
            // Flattening the direction makes the player turn only around the vertical axis. For
            // example, (0,5,0) flattens to zero, and the early return then leaves the facing
            // unchanged.
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.0001f) return;
            dir.Normalize();
            Quaternion q = Quaternion.LookRotation(dir, Vector3.up);
            try
            {
                // The type checks keep a value of the wrong type from being written into a field
                // with a matching name.
                if (LookYawField != null && LookYawField.FieldType == typeof(Quaternion))
                    LookYawField.SetValue(p, q);
                if (LookDirField != null && LookDirField.FieldType == typeof(Vector3))
                    LookDirField.SetValue(p, dir);
                // The same rotation goes to the look fields, the rigidbody and the transform, so
                // all of these copies agree.
                Rigidbody body = BodyField != null ? BodyField.GetValue(p) as Rigidbody : null;
                if (body != null)
                    body.rotation = q;
                p.transform.rotation = q;
            }
            catch { }
        }

        public static void MoveTo(Player p, Vector3 pos)
        {
            if (p == null) return;
            try
            {
                Rigidbody r = BodyField != null ? BodyField.GetValue(p) as Rigidbody : null;
                // Zeroing the velocity stops the body from carrying its earlier motion past the
                // teleport.
                if (r != null) { r.position = pos; r.linearVelocity = Vector3.zero; }
                p.transform.position = pos;
            }
            catch { }
        }

        public static void SetCrafting(Player p, int value)
        {
            // Writes the int into the synced animation under "crafting"; if the field or the
            // component is missing, nothing happens.
            if (p == null || ZAnimField == null) return;
            try
            {
                ZSyncAnimation z = ZAnimField.GetValue(p) as ZSyncAnimation;
                if (z != null) z.SetInt("crafting", value);
            }
            catch { }
        }

        /// <summary>
        /// Returns localized station names paired with their m_useAnimation values, keeping only
        /// the first station seen for each value. cauldronIndex points at the cauldron's entry and
        /// stays 0 if there is none. For stations A(1), B(1) and a cauldron(2), B is dropped and
        /// cauldronIndex is 1.
        /// </summary>
        public static List<KeyValuePair<string, int>> Choices(out int cauldronIndex)
        {
            cauldronIndex = 0;
            List<KeyValuePair<string, int>> list = new List<KeyValuePair<string, int>>();
            if (ZNetScene.instance == null) return list;
            HashSet<int> seen = new HashSet<int>();
            foreach (GameObject go in ZNetScene.instance.m_prefabs)
            {
                if (go == null) continue;
                CraftingStation cs = go.GetComponent<CraftingStation>();
                if (cs == null) continue;
                // Reading the field by name skips stations that lack it, and Convert turns an enum
                // or an int into an int; a value that cannot be converted skips the station.
                Traverse f = Traverse.Create(cs).Field("m_useAnimation");
                if (!f.FieldExists()) continue;
                int v;
                try { v = Convert.ToInt32(f.GetValue()); } catch { continue; }
                // Zero is skipped, and Add returning false drops a value that is already listed.
                if (v == 0 || !seen.Add(v)) continue;
                if (cs.m_name == "$piece_cauldron") cauldronIndex = list.Count;
                list.Add(new KeyValuePair<string, int>(Localization.instance.Localize(cs.m_name), v));
            }
            return list;
        }

        /// <summary>
        /// Bir nesnenin yöntemini isimle bulup çağırır; verilmeyen argümanlar
        /// varsayılan değerlerle doldurulur.
        /// </summary>
        public static void Call(object target, string method, params object[] firstArgs)
        {
            if (target == null) return;
            try
            {
                // Missing arguments are filled from the parameter list. Given method(int a, float
                // c, bool b = true) and firstArgs {5}, the call gets {5, 0f, true}. Extra
                // firstArgs beyond the parameter count are ignored. Failures are logged with the
                // method name and are not rethrown.
                MethodInfo mi = AccessTools.Method(target.GetType(), method);
                if (mi == null) return;
                ParameterInfo[] ps = mi.GetParameters();
                object[] args = new object[ps.Length];
                for (int i = 0; i < ps.Length; i++)
                {
                    if (i < firstArgs.Length) args[i] = firstArgs[i];
                    else if (ps[i].HasDefaultValue) args[i] = ps[i].DefaultValue;
                    else args[i] = ps[i].ParameterType.IsValueType
                        ? Activator.CreateInstance(ps[i].ParameterType) : null;
                }
                mi.Invoke(target, args);
            }
            catch (Exception e) { Log.Info("[ChefsKiss] " + method + " çağrılamadı: " + e.Message); }
        }
    }

    internal static class CapeTools
    {
        /// <summary>
        /// Oyuncunun omuz (pelerin) eşyası örnekleri.
        /// </summary>
        public static List<GameObject> CapeRoots(Character c)
        {
            // Returns an empty list for a null character or a missing VisEquipment, and null
            // entries in the shoulder list are filtered out.
            List<GameObject> res = new List<GameObject>();
            if (c == null) return res;
            VisEquipment v = c.GetComponent<VisEquipment>();
            if (v == null) return res;
            FieldInfo f = AccessTools.Field(typeof(VisEquipment), "m_shoulderItemInstances");
            List<GameObject> list = f != null ? f.GetValue(v) as List<GameObject> : null;
            if (list != null)
                foreach (GameObject g in list)
                    if (g != null) res.Add(g);
            return res;
        }
    }

    internal class CapeGuard
    {
        private readonly Character _c;
        private readonly bool _remote;
        /// <summary>
        /// These lists hold only the components this guard changed itself, so Undo leaves alone
        /// anything that was already disabled, kinematic or hidden.
        /// </summary>
        private readonly List<Behaviour> _offBeh = new List<Behaviour>();
        private readonly List<Rigidbody> _kinBody = new List<Rigidbody>();
        private readonly List<Renderer> _hidden = new List<Renderer>();
        private string _mode;
        /// <summary>
        /// Because this is static, the freeze summary is logged once per process across all guards.
        /// </summary>
        private static bool _reported;

        public CapeGuard(Character c, bool remote = false) { _c = c; _remote = remote; }

        public string Mode()
        {
            // A missing config entry is treated as "None".
            string m = Plugin.CapePhysics != null ? Plugin.CapePhysics.Value : "None";
            if (m == "None") return "None";
            // Hide dışındaki değerler ve uzak oyuncular Freeze'e düşer.
            if (m != "Hide" || _remote) m = "Freeze";
            return m;
        }

        public void Tick()
        {
            if (_c == null) return;
            string mode = Mode();
            // If the mode is the one already applied, nothing happens. Otherwise the previous
            // effect is undone before the new one is applied, and "None" results in an undo only.
            if (mode == _mode) return;
            Undo();
            _mode = mode;
            if (mode == "Hide") Hide();
            else if (mode == "Freeze") Freeze();
        }

        private void Freeze()
        {
            HashSet<Component> done = new HashSet<Component>();
            HashSet<string> types = new HashSet<string>();
            // Pelerin köklerinin yanı sıra, kök dışında kalan deri kemikleri de toplanır.
            List<Transform> roots = new List<Transform>();
            // Each shoulder-item root has its whole subtree processed. A bone that lies outside
            // the root has only its own components touched, so the rest of the skeleton below it
            // is left as it was.
            HashSet<Transform> capeBones = new HashSet<Transform>();
            foreach (GameObject root in CapeTools.CapeRoots(_c))
            {
                roots.Add(root.transform);
                capeBones.Add(root.transform);
                foreach (SkinnedMeshRenderer s in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                    if (s != null && s.bones != null)
                        foreach (Transform b in s.bones)
                            if (b != null && !b.IsChildOf(root.transform)) roots.Add(b);
            }
            foreach (Transform root in roots)
            {
                if (root == null) continue;
                Component[] comps = capeBones.Contains(root)
                    ? root.GetComponentsInChildren<Component>(true)
                    : root.GetComponents<Component>();
                foreach (Component c in comps)
                {
                    if (c == null || !done.Add(c)) continue;
                    types.Add(c.GetType().Name);
                    // Characters, renderers and transforms are never touched, which keeps the
                    // player and the cape visible and in place.
                    if (c is Character || c is Renderer || c is Transform) continue;
                    Rigidbody rb = c as Rigidbody;
                    // Rigidbodies are made kinematic rather than disabled, and only bodies that
                    // were not already kinematic are recorded.
                    if (rb != null) { if (!rb.isKinematic) { rb.isKinematic = true; _kinBody.Add(rb); } continue; }
                    Behaviour b = c as Behaviour;
                    // Animators are excluded, so enabled behaviours other than animators are the
                    // only ones switched off.
                    if (b != null && b.enabled && !(b is Animator)) { b.enabled = false; _offBeh.Add(b); }
                }
            }
            if (!_reported)
            {
                _reported = true;
                Log.Info("[ChefsKiss] Pelerin donduruldu: " + _offBeh.Count + " betik, " + _kinBody.Count
                    + " fizik gövdesi. Türler: " + string.Join(" ", new List<string>(types).ToArray()));
            }
        }

        private void Hide()
        {
            // Hide only switches rendering off through forceRenderingOff; the cape's physics
            // components keep running.
            foreach (GameObject root in CapeTools.CapeRoots(_c))
                foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
                    if (r != null && !r.forceRenderingOff) { r.forceRenderingOff = true; _hidden.Add(r); }
        }

        public void Undo()
        {
            foreach (Behaviour b in _offBeh)
                if (b != null) b.enabled = true;
            _offBeh.Clear();
            foreach (Rigidbody rb in _kinBody)
                if (rb != null) rb.isKinematic = false;
            _kinBody.Clear();
            foreach (Renderer r in _hidden)
                if (r != null) r.forceRenderingOff = false;
            _hidden.Clear();
            // Clearing _mode makes the next Tick reapply the current mode, so an outside call to
            // Undo followed by Tick brings the effect back.
            _mode = null;
        }
    }
}
