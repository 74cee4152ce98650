/*
 * Records a spent ingredient in the player's saved custom data, read through reflection, and
 * refunds it if the record is still there later. Set writes one "prefab:amount" note under a
 * single key when the ingredient is spent, and Clear removes it when the step finishes normally.
 * Tick examines each new local Player instance once. It removes any leftover note, then puts the
 * items into the inventory or drops them beside the player. A dead player has the note cleared
 * with no refund.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CookingQTE
{
    /// <summary>
    /// Crafttaki "nesneyi aldıktan hemen sonra mini-oyun" akışı malzemeyi
    /// aldıktan sonra mini-oyuna geçiyor — oyun o anda bitebilir. Oyunla birlikte
    /// geri gelmezse malzeme harcanmış kalıyor.
    ///
    /// Çözüm: harcama anında oyuncunun kayıtlı verisine (Player.m_customData,
    /// oyunla birlikte kaydedilip geri yüklenir) bir not bırak; oyundayken
    /// işlem normal biterse notu sil; oyundan çıkıp geri gelindiğinde (not hâlâ
    /// duruyorsa) iadeyi uygula, notu kaldır. Oyuncu ölüyse not iadesiz silinir.
    /// </summary>
    internal static class Pending
    {
        private const string Key = "CookingQTE_pending";
        /// <summary>
        /// The last Player instance Tick examined; a different instance triggers a fresh check,
        /// while the same one returns early.
        /// </summary>
        private static Player _checked;

        /// <summary>
        /// Null if the field is not found, in which case Data returns null and every method here
        /// does nothing.
        /// </summary>
        private static readonly FieldInfo DataField = AccessTools.Field(typeof(Player), "m_customData");

        private static System.Collections.Generic.Dictionary<string, string> Data(Player p)
        {
            try
            {
                // Yields null for a null player, a missing field or a value that is not a string
                // dictionary; the catch turns reflection errors into null too.
                return p != null && DataField != null ? DataField.GetValue(p)
                    as System.Collections.Generic.Dictionary<string, string> : null;
            }
            catch { return null; }
        }

        public static void Set(Player p, ItemDrop item, int amount)
        {
            if (p == null || item == null || amount <= 0 || Easy.NoCost) return;
            var d = Data(p);
            if (d == null) return;
            // Overwrites any earlier note, so only one refund is pending at a time; an object
            // named "RawMeat" with amount 2 is stored as "RawMeat:2".
            d[Key] = item.gameObject.name + ":" + amount;
        }

        public static void Clear(Player p)
        {
            var d = Data(p);
            if (d != null) d.Remove(Key);
        }

        public static void Tick()
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;
            // Marking the dead instance as checked stops a later call from refunding it.
            if (p.IsDead()) { Clear(p); _checked = p; return; }
            if (p == _checked) return;
            _checked = p;
            try
            {
                var d = Data(p);
                if (d == null || !d.TryGetValue(Key, out string spec)) return;
                // Removed before parsing, so a malformed or failing note is never retried.
                d.Remove(Key);
                // The last colon splits the note, so "RawMeat:2" gives idx 7, prefab "RawMeat" and
                // amount 2; idx 0 or -1 means an empty name or no colon.
                int idx = spec.LastIndexOf(':');
                if (idx <= 0 || !int.TryParse(spec.Substring(idx + 1), out int amount) || amount <= 0) return;
                string prefab = spec.Substring(0, idx);
                if (p.GetInventory().AddItem(prefab, amount, 1, 0, p.GetPlayerID(),
                        p.GetPlayerName(), new Vector2i(-1, -1), false, false, true) == null)
                {
                    // A null AddItem result falls back to spawning the items in the world.
                    GameObject obj = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
                    
                    if (obj != null)
                    {
                        for (int i = 0; i < amount; i++)
                        {
                            // One drop per unit, placed one unit above the player and offset
                            // randomly within a 0.3 radius.
                            GameObject loot = UnityEngine.Object.Instantiate(obj,
                                p.transform.position + Vector3.up + UnityEngine.Random.insideUnitSphere * 0.3f,
                                Quaternion.identity);
                            ItemDrop.OnCreateNew(loot.GetComponent<ItemDrop>(), false);
                        }
                    }
                }
                p.Message(MessageHud.MessageType.TopLeft, L.T("menu.ingredients_refunded"));
                Log.Info("[ChefsKiss] Yarıda kalan mini-oyunun malzemesi geri verildi: " + prefab + " x" + amount);
            }
            catch (System.Exception ex)
            {
                // The note was already removed, so a failure here loses the refund rather than
                // repeating it.
                Jotunn.Logger.LogWarning("[ChefsKiss] Yarıda kalan malzeme geri verilemedi: " + ex.Message);
            }
        }

    }
}
