using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace CookingQTE
{
    // One row of the crafting menu: its name, icon, header lines, difficulty, requirements and the value
    // handed back when it is crafted.
    public class CraftingMenuEntry
    {
        public string Name;
        public Sprite Icon;
        public string Note;                 // a line of the header
        public string Warning;              // a line under the note
        public string Difficulty;           // its Difficulty line, coloured
        public ItemDrop Result;             // the item the row makes
        /// <summary>
        /// Falls back to Result when the catalog has no cooked item for it.
        /// </summary>
        public ItemDrop StatsItem { get { return FoodCatalog.CookedOf(Result) ?? Result; } }        // the cooked item behind the result, for the stats
        /// <summary>
        /// An opaque value handed back to OnCraft; the cooking UI stores its recipe here.
        /// </summary>
        public object Tag;
        public int Amount = 1;
        public bool Enabled = true;
        public readonly List<CraftingRequirement> Requirements = new List<CraftingRequirement>();
        /// <summary>
        /// Never set below 1 by the cooking UI.
        /// </summary>
        public int MaxBatch = 1;            // biggest batch the row offers
    }
}
