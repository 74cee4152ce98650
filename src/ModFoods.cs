using System;
using System.Reflection;
using BepInEx.Configuration;

namespace CookingQTE;

internal static class ModFoods
{
    public static ConfigEntry<bool> Show;

    static MethodInfo _getPrefab;
    static bool _ready;
    static bool _warned;

    public static void Bind(ConfigFile cfg)
    {
        Show = cfg.Bind("2 - Cooking", "ModdedRecipes", false,
            "Show cauldron and food preparation table recipes added by other mods in the Chef's Kiss menu (default off). " +
            "Off: only vanilla dishes (modded dishes can still be made with normal E). Recipes you set up in 9 - Experimental / RecipeMechanics are always shown.");
    }

    public static void Enable()
    {
        try
        {
            var t = typeof(Jotunn.Main).Assembly.GetType("Jotunn.Utils.ModQuery");
            if (t == null) { Warn("ModQuery yok"); return; }
            // Called by reflection with no arguments so the call does not depend on a compile-time
            // signature.
            var en = t.GetMethod("Enable", Type.EmptyTypes); // obsolete uyarısı çıkarır; tek sürüm-bağımsız yol
            if (en != null) en.Invoke(null, null);
            _getPrefab = t.GetMethod("GetPrefab", new[] { typeof(string) });
            // Without GetPrefab, IsModded always returns false and every recipe is treated as
            // vanilla.
            _ready = _getPrefab != null;
            if (!_ready) Warn("ModQuery.GetPrefab yok");
        }
        catch (Exception ex) { Warn(ex.Message); }
    }

    static void Warn(string why)
    {
        // Warns once only, however many steps fail.
        if (_warned) return;
        _warned = true;
        Jotunn.Logger.LogWarning("[ChefsKiss] Mod yemeklerini ayırt edemiyorum (" + why + "): ModdedRecipes ayarı etkisiz.");
    }

    // Çıktı ana oyun prefabı DEĞİLSE mod yemeği. Sorgu başarısızsa false döner:
    // o taraftaki her şey normal filtrelerle gösterilir (saklamak sorun çıkarır).
    public static bool IsModded(Recipe r)
    {
        if (!_ready || r == null || r.m_item == null) return false;
        // A non-null result from GetPrefab for the output item's name marks the recipe as modded;
        // any exception counts as not modded.
        try { return _getPrefab.Invoke(null, new object[] { r.m_item.gameObject.name }) != null; }
        catch { return false; }
    }

    // Menü filtresi: vanilla her zaman; modlu tarifler toggle açıksa, yoksa yalnız
    // RecipeMechanics'in sahiplendiği olanlar (yetkilinin ekleyip gizlediği, E ile
    // pişirilemeyen özel kazanlı yemekler ızgarada kalmasın).
    public static bool Allowed(Recipe r)
    {
        // A null Show (Bind not run yet) lets everything through.
        if (Show == null || Show.Value) return true;
        if (!IsModded(r)) return true;
        return RecipeManager.Defines(r);
    }
}
