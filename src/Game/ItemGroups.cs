/*
 * Maps item tiers and item definitions to display group names, and turns pickup name strings into
 * item definitions through the pickup and item catalogs. The string helpers all go through
 * Definition, and most of them then go through the Group overloads. Group(ItemDef) checks the tier
 * definition's name for "Hallowed" before it falls back to the tier switch. Available filters the
 * item catalog by group, visibility and the current run's available items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;

namespace CommandQueueRemastered.Game {
    internal static class ItemGroups {
        /// <summary>
        /// Any tier not listed here yields null, so callers can treat the item as having no group.
        /// </summary>
        public static string Group(ItemTier tier) => tier switch {
            ItemTier.Tier1 => "White",
            ItemTier.Tier2 => "Green",
            ItemTier.Tier3 => "Red",
            ItemTier.Lunar => "Lunar",
            ItemTier.Boss => "Boss",
            ItemTier.VoidTier1 or ItemTier.VoidTier2 or ItemTier.VoidTier3 or ItemTier.VoidBoss => "Void",
            ItemTier.AssignedAtRuntime => "Hex",
            ItemTier.FoodTier => "Pages",
            ItemTier.Special => "Hallowed",
            _ => null
        };
        /// <summary>
        /// A tier definition whose name contains "Hallowed", in any letter case, overrides the tier
        /// switch. A null item yields null.
        /// </summary>
        public static string Group(ItemDef item) { if (!item) return null; ItemTierDef definition = ItemTierCatalog.GetItemTierDef(item.tier); if (definition && definition.name.IndexOf("Hallowed", StringComparison.OrdinalIgnoreCase) >= 0) return "Hallowed"; return Group(item.tier); }
        /// <summary>
        /// If no pickup definition is found, the lookup uses ItemIndex.None instead of
        /// dereferencing null.
        /// </summary>
        public static ItemDef Definition(string pickup) => ItemCatalog.GetItemDef(PickupCatalog.GetPickupDef(PickupCatalog.FindPickupIndex(pickup))?.itemIndex ?? ItemIndex.None);
        public static string TierOf(string pickup) => Definition(pickup)?.tier.ToString();
        public static string GroupOf(string pickup) => Group(Definition(pickup));
        /// <summary>
        /// The string must parse as an ItemTier name, matched case-sensitively; for example
        /// "VoidTier2" gives "Void" and "Tier9x" gives null.
        /// </summary>
        public static string GroupOfTier(string tier) => Enum.TryParse(tier, out ItemTier parsed) ? Group(parsed) : null;
        /// <summary>
        /// The item must be non-null, because its itemIndex is read before any check.
        /// </summary>
        public static string PickupName(ItemDef item) => PickupCatalog.GetPickupDef(PickupCatalog.FindPickupIndex(item.itemIndex))?.internalName;
        /// <summary>
        /// True only for the six listed items; an unresolved pickup yields false.
        /// </summary>
        public static bool IsExclusivePickup(string pickup) { ItemDef item = Definition(pickup); return item && (item == RoR2Content.Items.TitanGoldDuringTP
            || item == DLC1Content.Items.VoidMegaCrabItem
            || item == DLC3Content.Items.MasterCore || item == DLC3Content.Items.MasterBattery
            || item == DLC3Content.Items.PowerCube || item == DLC3Content.Items.PowerPyramid); }
        /// <summary>
        /// For void tiers, returns the colour of the matching base tier from ColorCatalog. The
        /// hard-coded colours apply only when that tier definition is missing, and VoidTier1 then
        /// stays white. Non-void items return false with white.
        /// </summary>
        public static bool TryVoidMarkerColor(ItemDef item, out Color color) {
            color = Color.white;
            if (!item) return false;
            ItemTier baseTier;
            switch (item.tier) {
                case ItemTier.VoidTier1: baseTier = ItemTier.Tier1; break;
                case ItemTier.VoidTier2: baseTier = ItemTier.Tier2; color = new Color(.47f, .85f, .31f); break;
                case ItemTier.VoidTier3: baseTier = ItemTier.Tier3; color = new Color(.95f, .25f, .25f); break;
                case ItemTier.VoidBoss: baseTier = ItemTier.Boss; color = new Color(1f, .85f, .25f); break;
                default: return false;
            }
            ItemTierDef tier = ItemTierCatalog.GetItemTierDef(baseTier);
            if (tier) color = ColorCatalog.GetColor(tier.colorIndex);
            return true;
        }
        /// <summary>
        /// Outside a run this yields nothing; hidden items and items not in the run's available set
        /// are left out.
        /// </summary>
        public static IEnumerable<ItemDef> Available(string group) => !Run.instance
            ? Enumerable.Empty<ItemDef>()
            : ItemCatalog.allItemDefs.Where(item => !item.hidden && Group(item) == group && Run.instance.availableItems.Contains(item.itemIndex));
        public static readonly string[] Names = { "White", "Green", "Red", "Lunar", "Boss", "Void", "Hallowed", "Hex", "Pages" };
    }
}
