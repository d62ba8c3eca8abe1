/*
 * Registers the plugin with BepInEx and exposes its instance and logger statically. It then
 * applies the Harmony patches in Patch, registers ClothingBlendShapeController as per-character
 * behaviour under the GUID, and calls MakerGui.Initialize.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;

using UnityEngine;

namespace KK_ClothingBlendShape
{
    [BepInPlugin(GUID, PluginName, "1.0.1")]
    public class ClothingBlendShape : BaseUnityPlugin
    {
        public const string GUID = "seldetix.kk.ClothingBlendShape";
        public const string PluginName = "Clothing BlendShape";
        public const string PluginVersion = "1.0.0";

        internal static ClothingBlendShape Instance;
        internal static new ManualLogSource Logger;
        
        private readonly Harmony harmony = new Harmony(GUID);


        void Awake()
        {
            /// INIT
            Logger = base.Logger;
            // Logger is assigned before anything else, because the components and the controller
            // log through this static field.
            Instance = this;
            harmony.PatchAll(typeof(Patch));
            KKAPI.Chara.CharacterApi.RegisterExtraBehaviour<ClothingBlendShapeController>(GUID);
            MakerGui.Initialize();
        }
    }
}
