/*
 * Decides whether a build or town-building post may draw on linked storages, and keeps per-post
 * session state for doing so. BuildPostPolicy limits sharing to builder, fight-builder and
 * town-building-place posts outside the merchant lists. BuildPostSession merges the player's
 * inventories, the post's own inventories and live storages into Sources. It rechecks that the
 * post is still current and filters what may be built before passing needs to BuildPostStock.Plan.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using LazyBearTechnology;
using UnityEngine;

namespace LinkedStorage
{
    static class BuildPostPolicy
    {
        /// <summary>
        /// Posts that may neither use linked storage nor serve as a storage source.
        /// </summary>
        internal static readonly HashSet<string> MerchantPosts = new HashSet<string>(StringComparer.Ordinal) {
            "repair_sign_shop", "repair_sign_1102", "repair_sign_1106", "repair_sign_1203",
            "repair_sign_1206", "repair_sign_1208", "repair_sign_1402", "repair_sign_1407", "t_b_signboard_house" };
        /// <summary>
        /// Town buildings that Allowed(TownBuildingDef) always refuses.
        /// </summary>
        internal static readonly HashSet<string> MerchantBuilds = new HashSet<string>(StringComparer.Ordinal) {
            "Pharmacy_t1","Pharmacy_t2","Pharmacy_t3","Vegetable_t1","Vegetable_t2","Vegetable_t3",
            "Tailor_t1","Tailor_t2","Tailor_t3","Furniture_t1","Furniture_t2","Furniture_t3","Bakery_t1","Bakery_t2","Bakery_t3",
            "Fish_t1","Fish_t2","Fish_t3","Alchemy_t1","Alchemy_t2","Alchemy_t3","Jeweler_t1","Jeweler_t2","Jeweler_t3" };
        /// <summary>
        /// True only when shared crafting is on and the post has data, is not a merchant post, and
        /// has an interaction type of Builder, FightBuilder or TownBuildingPlace.
        /// </summary>
        internal static bool Enabled(Wgo wgo)
        {
            if (Plugin.Instance == null || !Plugin.Instance.SharedCrafting.Value || wgo == null || wgo.Data == null || MerchantPosts.Contains(wgo.Id)) return false;
            switch (wgo.Data.Definition.interactionType)
            {
                case WGODef.InteractionType.Builder:
                case WGODef.InteractionType.FightBuilder:
                    return true;
                default:
                    return wgo.Data.Definition.interactionType == WGODef.InteractionType.TownBuildingPlace;
            }
        }
    }
    sealed class BuildPostSession
    {
        internal readonly Wgo Post; internal readonly PlayerData Player;
        internal readonly List<Inventory> Native;
        internal readonly MultiInventory Sources = new MultiInventory(); internal bool Busy;
        internal List<TownBuildingDef> TownMenu; internal bool TownUpgrade;
        /// <summary>
        /// Native is merged once here; Sources is rebuilt by every Refresh.
        /// </summary>
        internal BuildPostSession(Wgo post, PlayerData player, List<Inventory> native)
        { Post = post; Player = player; Native = LinkRules.Merge(native, null, x => x.Data); Refresh(false); }
        /// <summary>
        /// External storages, minus merchant posts, are added only while the post qualifies;
        /// otherwise Sources holds just the player's and the post's own inventories.
        /// </summary>
        internal void Refresh(bool force = false)
        {
            List<Inventory> external = new List<Inventory>();
            if (BuildPostPolicy.Enabled(Post))
                foreach (WgoData wgo in StorageIndex.GetLiveStorages(force))
                    if (!BuildPostPolicy.MerchantPosts.Contains(wgo.id)) external.Add(wgo.Inventory);
            List<Inventory> merged = LinkRules.Merge(new MultiInventory(Player, true).inventoryList, Native, x => x.Data);
            Sources.inventoryList = LinkRules.Merge(merged, external, x => x.Data);
        }
        internal bool Live
        {
            // The world must still map the post's UniqueId to this exact data object, so a
            // replaced or removed post ends the session.
            get { return BuildPostPolicy.Enabled(Post) && Player == MainGame.PlayerController.PlayerData && MainGame.Instance.GameSave.worldData.GetWgoData(Post.Data.UniqueId) == Post.Data && Post.Data.IsInteractable && !Post.Data.IsHidden; }
        }
        internal bool Allowed(BuildData data)
        {
            if (!Live) return false;
            // Removal needs only a live session. Placement needs a definition offered by this post
            // and, if that definition has limits, a current count below limitMax; e.g. limit 3
            // with 2 built allows one more.
            if (data.BuildingMode == BuildingDef.BuildingMode.Remove) return true;
            foreach (BuildData candidate in BuildingDef.GetBuildingsInBuilder(Post))
                if (candidate.Definition == data.Definition) return !data.Definition.HasLimits || data.Definition.limitMax > data.Definition.currentLimitExpression.EvaluateInt();
            return false;
        }
        internal bool Allowed(TownBuildingDef data)
        {
            // Refused for merchant buildings, while the post is crafting, or when a captured menu
            // lacks the entry.
            if (!Live || BuildPostPolicy.MerchantBuilds.Contains(data.id) || Post.Data.CraftComponent.IsStarted) return false;
            if (TownMenu != null && !TownMenu.Contains(data)) return false;
            TownBuildingWgoComponent town = Post.Data.TownBuildingWgoComponent;
            // An upgrade accepts only the active building's next-level id.
            if (TownUpgrade) return town.IsActive && town.HasLevelUp && town.TownBuildingDef.lvlUpId == data.id;
            return town.GetAvailableBuildings(Post.Data).Contains(data);
        }
        internal ExactAlchemyPayment Plan(List<NeedItemData> needs, bool force = false)
        {
            // Refreshes first so the plan sees current storage contents.
            Refresh(force);
            return BuildPostStock.Plan(Sources, needs);
        }
    }
}
