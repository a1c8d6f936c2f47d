/*
 * Works out the enabled features from ApiInventory.Rows through ApiCheck, applies the Harmony
 * patch classes chosen for them, then adds a Plugin component initialised with the config, the
 * logger and that feature set.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;

namespace LinkedStorage
{
    /// <summary>What BepInEx starts: checks ApiInventory, patches the features that are on, and hands them to Plugin.</summary>
    [BepInPlugin(Plugin.Id, "Linked Storage", Plugin.Version)]
    public sealed class PluginLoader : BaseUnityPlugin
    {
        void Awake()
        {
            HashSet<string> features = ApiCheck.EnabledFeatures(ApiInventory.Rows, Logger.LogInfo);
            var harmony = new Harmony(Plugin.Id);
            foreach (Type patch in ApiCheck.PatchClasses(ApiInventory.Rows, features))
            {
                // A class that fails is logged and skipped, so later classes still get patched,
                // and features is left unchanged.
                try { harmony.CreateClassProcessor(patch).Patch(); }
                catch (Exception error) { Logger.LogError("Patch " + patch.Name + " failed: " + error); }
            }
            gameObject.AddComponent<Plugin>().Initialize(Config, Logger, features);
        }
    }
}
