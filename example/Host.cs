// The host's part: BepInEx loading the plug-ins, the engine's deserializer filling an item's
// serialized fields, and the game's clothes list and characters, as the example and tests use them.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using KK_ClothingBlendShape;
using KK_CopyChaBodyMat;
using KKAPI.Maker;
using KKAPI.Maker.UI;
using UnityEngine;

public static class Host
{
    private static GameObject manager;

    /// <summary>As BepInEx does, once a process: each [BepInPlugin] class goes onto one object (Awake), then a frame (Start).</summary>
    public static void LoadPlugins()
    {
        if (manager)
            return;
        manager = new GameObject("BepInEx_Manager");
        foreach (var file in Directory.GetFiles(AppContext.BaseDirectory, "KK_*.dll"))
            foreach (var type in Assembly.Load(AssemblyName.GetAssemblyName(file)).GetTypes().Where(t => t.IsDefined(typeof(BepInPlugin))))
                manager.AddComponent(type);
        Engine.Step();
    }

    public static T Plugin<T>() => manager.GetComponent<T>();

    /// <summary>The CopyChaBodyMat setting "有効", as a user sets it in the config.</summary>
    public static bool CopyEnabled { set => Plugin<CopyChaBodyMat>().Config.Bind("", "有効", true, "").Value = value; }

    public static ChaControl NewCharacter(string name)
    {
        var chara = new GameObject(name).AddComponent<ChaControl>();
        chara.customMatBody = new Material("cf_m_body") { mainTexture = new Texture("cf_body_tex"), renderQueue = 2450 };
        chara.customMatBody.SetFloat(ChaShader._alpha_a, 1f);
        chara.customMatBody.SetFloat(ChaShader._alpha_b, 1f);
        return chara;
    }

    /// <summary>The engine's deserializer: sets a serialized field before the item's object wakes.</summary>
    public static void Set(object component, string field, object value) =>
        component.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(component, value);

    /// <summary>Adds an entry to the game's clothes list.</summary>
    public static ListInfoBase Item(int category, int id, string name, Action<GameObject> build = null)
    {
        var info = new ListInfoBase { Category = category, Id = id, Name = name, Build = build };
        ChaListControl.Infos.Add(info);
        return info;
    }

    public static T Part<T>(GameObject item, string name) where T : Component
    {
        var part = new GameObject(name);
        part.transform.SetParent(item.transform);
        return part.AddComponent<T>();
    }

    /// <summary>An item carrying ChaClothesBlendShape; each slot has a name, a shape index and its meshes' shape counts.</summary>
    public static ListInfoBase ShapeItem(int category, int id, string name, params (string name, int index, int[] shapeCounts)[] slots) =>
        Item(category, id, name, item =>
        {
            var component = item.AddComponent<ChaClothesBlendShape>();
            for (var i = 0; i < slots.Length; i++)
            {
                var slot = slots[i];
                Set(component, $"ItemName0{i + 1}", slot.name);
                Set(component, $"BlendShapeIndex0{i + 1}", slot.index);
                Set(component, $"Meshes0{i + 1}", slot.shapeCounts.Select((count, j) =>
                {
                    var mesh = Part<SkinnedMeshRenderer>(item, $"{slot.name}_{j}");
                    mesh.sharedMesh = new Mesh { blendShapeCount = count };
                    return mesh;
                }).ToArray());
            }
        });

    /// <summary>The weight of a mesh of the item at the given shape index.</summary>
    public static float Weight(GameObject item, string mesh, int index) =>
        item.GetComponentsInChildren<SkinnedMeshRenderer>().First(m => m.name == mesh).GetBlendShapeWeight(index);

    /// <summary>The maker slider ClothingBlendShape made for a clothes kind, by its place 0 to 7.</summary>
    public static MakerSlider Slider(ChaFileDefine.ClothesKind kind, int index) =>
        MakerAPI.Controls.OfType<MakerSlider>().First(s => s.SettingName == $"cbs_slider_{105 + (int)kind}{index}");

    /// <summary>What a user sees of a slider: hidden, or its label and value.</summary>
    public static string Shown(MakerSlider slider)
    {
        var texts = slider.ControlObject.GetComponentsInChildren<TMPro.TextMeshProUGUI>();
        return slider.Visible.Value ? $"{texts[0].text}={texts[1].text}" : "-";
    }
}
