using UnityEngine;

namespace CookingQTE
{
    /// <summary>
    /// Icons taken from the game's own assets; null where the game has none, and the callers then
    /// fall back to item icons or pixel art.
    /// </summary>
    internal static class GameIcons
    {
        /// <summary>The icon of the game skill a perk works on, if it has one.</summary>
        public static Sprite ForPerk(Perk p)
        {
            Skills.SkillType skill;
            switch (p)
            {
                case Perk.Chop: skill = Skills.SkillType.WoodCutting; break;
                case Perk.Pickaxe: skill = Skills.SkillType.Pickaxes; break;
                case Perk.RunStamina: skill = Skills.SkillType.Run; break;
                case Perk.JumpStamina: skill = Skills.SkillType.Jump; break;
                case Perk.BlockStamina: skill = Skills.SkillType.Blocking; break;
                case Perk.SwimStamina: skill = Skills.SkillType.Swim; break;
                case Perk.Farming: skill = Skills.SkillType.Farming; break;
                case Perk.Fishing: skill = Skills.SkillType.Fishing; break;
                default: return null;
            }
            Player player = Player.m_localPlayer;
            Skills skills = player != null ? player.GetSkills() : null;
            if (skills == null || skills.m_skills == null) return null;
            foreach (Skills.SkillDef def in skills.m_skills)
                if (def != null && def.m_skill == skill) return def.m_icon;
            return null;
        }

        /// <summary>The campfire piece's icon.</summary>
        public static Sprite Campfire() => UIFactory.GetPieceIcon("fire_pit");
    }
}
