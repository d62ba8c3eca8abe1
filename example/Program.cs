// The example: loads both plug-ins as BepInEx does, then runs each job and prints what it gives.
using System;
using System.IO;
using System.Linq;
using ChaCustom;
using KK_ClothingBlendShape;
using KK_CopyChaBodyMat;
using UnityEngine;
using Kind = ChaFileDefine.ClothesKind;

public static class Program
{
    public static void Main()
    {
        Host.LoadPlugins();
        Console.WriteLine($"Loaded: {ClothingBlendShape.PluginName}, {CopyChaBodyMat.PluginName}");

        CopyBodyMaterial();
        BlendShapes();
    }

    /// <summary>Jobs 7 and 8.</summary>
    private static void CopyBodyMaterial()
    {
        var suit = Host.Item(109, 50, "BodySuitGloves", item =>
        {
            var targets = new[] { "arm_L", "arm_R" }.Select(name =>
            {
                var renderer = Host.Part<Renderer>(item, name);
                renderer.material = new Material("gloves") { mainTexture = new Texture("gloves_tex") };
                return renderer;
            }).ToArray();
            var copy = item.AddComponent<ChaCopyBodyMaterial>();
            Host.Set(copy, "rendTarget", targets);
            Host.Set(copy, "customRenderQueue", 3000);
        });

        foreach (var enabled in new[] { true, false })
        {
            Host.CopyEnabled = enabled;
            var chara = Host.NewCharacter("chaF_copy");
            chara.ChangeClothes((int)Kind.gloves, suit);
            Engine.Step();
            var targets = chara.objClothes[(int)Kind.gloves].GetComponent<ChaCopyBodyMaterial>().RendTarget;
            targets[0].material.mainTexture = new Texture("gloves_tex_2");
            Engine.Step(2);
            Console.WriteLine($"有効={enabled}: SetBodyBaseMaterial ran {chara.bodyBaseMaterialSets} times; body material " +
                $"{chara.customMatBody.name} queue {chara.customMatBody.renderQueue} alpha {chara.customMatBody.GetFloat(ChaShader._alpha_a)}");
            foreach (var target in targets)
                Console.WriteLine($"  {target.name}: {target.material.name}, texture {target.material.mainTexture.name}, queue " +
                    $"{target.material.renderQueue}, alpha {target.material.GetFloat(ChaShader._alpha_a)}/{target.material.GetFloat(ChaShader._alpha_b)}");
        }
        Host.CopyEnabled = true;
    }

    private static void BlendShapes()
    {
    }
}
