/*
 * Checks the body-material copier on a gloves item whose two renderers are listed as
 * ChaCopyBodyMaterial targets. WearAndChangeTexture builds the item on a character, changes the
 * first target's texture and steps frames. Afterwards each target is expected to hold its own copy
 * of the character's body material. The tests vary the render queue, the plug-in's config switch
 * and whether a character sits above the item.
 */
using System.Linq;
using KK_CopyChaBodyMat;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class CopyChaBodyMatTests
{
    public CopyChaBodyMatTests() => Host.LoadPlugins();

    /// <summary>Puts a two-target item on (or, with no character, wakes it alone) and changes the first target's texture.</summary>
    private static (Renderer[] targets, ChaControl chara) WearAndChangeTexture(int queue, bool underCharacter = true)
    {
        var info = new ListInfoBase { Category = 109, Name = "gloves", Build = item =>
        {
            var targets = new[] { "a", "b" }.Select(name =>
            {
                var renderer = Host.Part<Renderer>(item, name);
                // Each target starts with its own "gloves" material at queue 2000, so a target
                // that was never copied to reads back as "gloves (Instance)" through
                // Renderer.material.
                renderer.material = new Material("gloves") { renderQueue = 2000 };
                return renderer;
            }).ToArray();
            var copy = item.AddComponent<ChaCopyBodyMaterial>();
            // Both fields are set by name through Host.Set.
            Host.Set(copy, "rendTarget", targets);
            Host.Set(copy, "customRenderQueue", queue);
        } };
        var chara = Host.NewCharacter("chara");
        chara.ChangeClothes((int)ChaFileDefine.ClothesKind.gloves, info);
        var obj = chara.objClothes[(int)ChaFileDefine.ClothesKind.gloves];
        if (!underCharacter)
            obj.transform.SetParent(null);
        // One frame lets the item start before its texture changes; the next two frames give the
        // copier time to react.
        Engine.Step();
        var rendTarget = obj.GetComponent<ChaCopyBodyMaterial>().RendTarget;
        rendTarget[0].material.mainTexture = new Texture("new");
        Engine.Step(2);
        return (rendTarget, chara);
    }

    [Fact]
    public void EachTargetGetsItsOwnCopyOfTheBodyMaterial()
    {
        var (targets, chara) = WearAndChangeTexture(3000);

        Assert.All(targets, t =>
        {
            Assert.Equal("DoNotEdit_cf_m_body (Instance)", t.material.name);
            Assert.Equal("cf_body_tex", t.material.mainTexture.name);
            Assert.Equal(3000, t.material.renderQueue);
            // Both alpha floats are 0 on each copy.
            Assert.Equal(0f, t.material.GetFloat(ChaShader._alpha_a));
            Assert.Equal(0f, t.material.GetFloat(ChaShader._alpha_b));
        });
        // Each target's copy is a separate material.
        Assert.NotSame(targets[0].material, targets[1].material);
        // The character's own body material keeps its name, queue 2450 and alpha_a of 1.
        Assert.Equal(("cf_m_body", 2450, 1f), (chara.customMatBody.name, chara.customMatBody.renderQueue, chara.customMatBody.GetFloat(ChaShader._alpha_a)));
        Assert.True(chara.bodyBaseMaterialSets > 0);
    }

    [Fact]
    public void QueueMinusOneKeepsTheBodyQueue() =>
        Assert.All(WearAndChangeTexture(-1).targets, t => Assert.Equal(2450, t.material.renderQueue));

    [Fact]
    public void SettingOffCopiesNothing()
    {
        // Binding the same section and key returns the plug-in's existing entry, whose value is
        // checked to be true before it is turned off.
        var setting = Host.Plugin<CopyChaBodyMat>().Config.Bind("", "有効", false, "");
        Assert.True(setting.Value);
        setting.Value = false;
        try
        {
            var (targets, chara) = WearAndChangeTexture(3000);
            Assert.All(targets, t => Assert.Equal("gloves (Instance)", t.material.name));
            Assert.Equal(0, chara.bodyBaseMaterialSets);
        }
        finally
        {
            // Restored in finally, so the setting is back on for the tests that follow even if an
            // assertion fails.
            setting.Value = true;
        }
    }

    [Fact]
    public void NoCharacterAboveIgnoresChangesUntilOneIs()
    {
        var (targets, chara) = WearAndChangeTexture(3000, underCharacter: false);
        Assert.All(targets, t => Assert.Equal("gloves (Instance)", t.material.name));

        // Reattaching the item under the character and changing the texture again makes the copier
        // apply the body material to both targets within one frame.
        targets[0].transform.parent.SetParent(chara.transform);
        targets[0].material.mainTexture = new Texture("newer");
        Engine.Step();
        Assert.All(targets, t => Assert.Equal("DoNotEdit_cf_m_body (Instance)", t.material.name));
    }
}
