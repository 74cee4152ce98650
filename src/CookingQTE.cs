/*
 * Shared vocabulary for a cooking quick-time-event system: enums naming biomes, minigame
 * mechanics, results, controller buttons, sounds, perks and display modes, plus a step contract
 * and two plain data structs. Nothing here holds state or runs logic.
 */
using UnityEngine;

namespace CookingQTE
{
    /// <summary>
    /// The last value is pinned at 99, so adding members before it leaves its number unchanged.
    /// </summary>
    public enum Biome { Cayir, KaraOrman, Bataklik, Okyanus, Dag, Ova, Sisli, Kul, DerinKuzey, Bilinmiyor = 99 }

    public enum MechanicType { Bar, Chop, Squeeze, Stir, Honey, Conveyor, Assemble, Fillet, Knead, Dust, Wrap, FishClean, Pie, FeastArrange, FeastSprinkle, FeastPour, Peel, MushroomClean, EggCrack, Grind, Stuff, Reheat, LayerPour, Cauldron }

    /// <summary>
    /// InProgress is 0, so a default-initialized result reads as InProgress.
    /// </summary>
    public enum MinigameResult { InProgress, Perfect, Success, Burnt }

    public interface IMinigameStep
    {
        void Build(Transform parent);
        void Begin();
        void Tick(float deltaTime);
        bool IsFinished { get; }
        bool Succeeded { get; }
        float Points { get; }
        float MaxPoints { get; }
        void Dispose();
    }

    public enum PadButton { LB, RB, LT, RT, Back, X, Y }

    public enum SfxKind { Chop, Miss, Squish, Thud, Plop, Swish, Sizzle, Glug, Stab, Flap, Pat, Sprinkle, Wood, Scrape, Pop, Creak, Ding, Puff, Knead, Drip, Good, Slice, Win, Lose, QuickTurn, PeelCrunch, Burst, Hover, Perfect, Burnt }

    /// <summary>
    /// Numbering starts at 1, so default(GeneralPerk) is 0 and matches no named member.
    /// </summary>
    public enum GeneralPerk { Double = 1, Menu = 2, Feast = 3, Nomad = 4, Orders = 5, Gamble = 6 }

    public enum Perk
    {
        /// <summary>
        /// Unnumbered members count up from the previous value: RunStamina is 5, JumpStamina 6,
        /// through CarryWeight at 11.
        /// </summary>
        None = 0, FireKeeper = 1, Thrifty = 2, Chop = 3, Pickaxe = 4, RunStamina, JumpStamina, HealthRegen, BlockStamina,
        /// <summary>
        /// FrostResist is fixed at 13, so 12 is skipped and CarryBig continues at 14.
        /// </summary>
        PoisonResist, WetHalf, CarryWeight, FrostResist = 13, CarryBig, StaminaRegen, MoveSpeed, SwimStamina, Farming, Fishing, Taming, BuildStamina, SkillGain, EitrFlow, MistStep,
    }

    public enum CauldronOutcome { Perfect, Good, Refund, Lost }

    public interface IGhostDemo { void GhostTick(float t, float dt, GhostHand hand); void GhostEnd(); }

    public enum ShowcaseTier { Perfect, Good, Refund, Burnt, Mastery, Progress }

    public enum ChefTier { Kolay, Orta, Zor }

    public enum FireGlowMode { Off, Soft, Full }

    /// <summary>
    /// Explicit numbers keep each status's integer value stable if members are reordered.
    /// </summary>
    public enum RoadmapStatus { Served = 0, ReadyForPlating = 1, NeedsSeasoning = 2, Cooking = 3, GatheringIngredients = 4, AnotherDay = 5 }

    public enum Studio3DMode { Screen, Texture, Off }

    public struct StudioShot
    {
        public Vector3 Position;
        public Quaternion Rotation;
        public float Fov;
        public float BackdropDistance;
    }

    public struct CraftingRequirement
    {
        public ItemDrop Item;
        public int Need;
        public int Have;
    }
}
