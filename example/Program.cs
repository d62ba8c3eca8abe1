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
        // Must run before anything else here. Host.Plugin and the CopyEnabled setter read the
        // manager object that LoadPlugins fills. A second call returns at once.
        Host.LoadPlugins();
        Console.WriteLine($"Loaded: {ClothingBlendShape.PluginName}, {CopyChaBodyMat.PluginName}");

        CopyBodyMaterial();
        BlendShapes();
    }

    /// <summary>A suit whose targets take the body material, with the setting on and off, and with no character.</summary>
    private static void CopyBodyMaterial()
    {
        // Category 109 is gloves: 105 plus index 4 of ClothesKind. The delegate runs on each new,
        // still inactive item object, so Host.Set fills the component's fields before it wakes.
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
            // Host.Set looks only at non-public instance fields, so these names must match the
            // component's private fields exactly.
            Host.Set(copy, "customRenderQueue", 3000);
        });

        // CopyEnabled writes the same config entry each time, because Bind returns the one entry
        // for a section and key. A new character per pass keeps the runs apart.
        foreach (var enabled in new[] { true, false })
        {
            Host.CopyEnabled = enabled;
            // ChaControl's Awake adds every controller registered so far and raises OnReload on
            // them.
            var chara = Host.NewCharacter("chaF_copy");
            chara.ChangeClothes((int)Kind.gloves, suit);
            Engine.Step();
            var targets = chara.objClothes[(int)Kind.gloves].GetComponent<ChaCopyBodyMaterial>().RendTarget;
            // The texture changes after the first frame, then two more frames pass, to show what
            // the plug-in does with a target that changed after start-up.
            targets[0].material.mainTexture = new Texture("gloves_tex_2");
            Engine.Step(2);
            Console.WriteLine($"有効={enabled}: SetBodyBaseMaterial ran {chara.bodyBaseMaterialSets} times; body material " +
                $"{chara.customMatBody.name} queue {chara.customMatBody.renderQueue} alpha {chara.customMatBody.GetFloat(ChaShader._alpha_a)}");
            foreach (var target in targets)
                Console.WriteLine($"  {target.name}: {target.material.name}, texture {target.material.mainTexture.name}, queue " +
                    $"{target.material.renderQueue}, alpha {target.material.GetFloat(ChaShader._alpha_a)}/{target.material.GetFloat(ChaShader._alpha_b)}");
        }
        // Set back on so the loose-item run below uses the setting on.
        Host.CopyEnabled = true;

        // This builds the suit by hand, as ChaControl.Make does, but without SetParent. No
        // ChaControl sits above the item.
        var loose = new GameObject("loose item");
        loose.SetActive(false);
        suit.Build(loose);
        loose.SetActive(true);
        Engine.Step();
        var looseTargets = loose.GetComponent<ChaCopyBodyMaterial>().RendTarget;
        looseTargets[0].material.mainTexture = new Texture("gloves_tex_2");
        Engine.Step(2);
        Console.WriteLine($"No character above the item: {looseTargets[0].material.name}, {looseTargets[1].material.name}");
    }

    /// <summary>Does what a user does, waits for the plug-in, then prints the top's sliders.</summary>
    private static void Then(string what, Action action, int sliders = 4)
    {
        action();
        // Three frames pass before reading. Host.Slider names sliders by 105 plus the kind, then
        // the place: top place 0 is cbs_slider_1050. First throws if no such slider exists.
        Engine.Step(3);
        Console.WriteLine($"{what}: sliders " + string.Join(" ", Enumerable.Range(0, sliders).Select(i => Host.Shown(Host.Slider(Kind.top, i)))));
    }

    /// <summary>An item's slots on a character, then the maker's sliders.</summary>
    private static void BlendShapes()
    {
        // Host.ShapeItem names meshes by slot and position. Open gets Open_0 and Open_1 with two
        // shapes each, Length gets one mesh, and Broken gets meshes with three and two shapes.
        var dress = Host.ShapeItem(105, 10, "Dress", ("Open", 0, new[] { 2, 2 }), ("Length", 1, new[] { 2 }), ("Broken", 2, new[] { 3, 2 }));
        var shirt = Host.Item(105, 11, "Shirt");
        // Id 2 is what lets ChaControl wear the jacket's sub-parts. The shirt's Id 11 does not.
        var jacket = Host.Item(105, 2, "ジャケットタイプ");
        var jacketBody = Host.ShapeItem(210, 1, "JacketBody", ("Zip", 0, new[] { 1 }));
        var jacketSleeves = Host.ShapeItem(211, 1, "JacketSleeves", ("Roll", 0, new[] { 1 }));
        var shoes = Host.ShapeItem(112, 1, "Boots", ("Heel", 0, new[] { 1 }));

        var chara = Host.NewCharacter("chaF_001");
        // The dress goes into outfit slot 1, then slot 0, so both slots hold it and slot 0 is left
        // current.
        chara.ChangeCoordinateType(1);
        chara.ChangeClothes((int)Kind.top, dress);
        chara.ChangeCoordinateType(0);
        chara.ChangeClothes((int)Kind.top, dress);
        Engine.Step(2);
        var item = chara.objClothes[(int)Kind.top];
        Console.WriteLine($"Dress worn: Open {Host.Weight(item, "Open_0", 0)}/{Host.Weight(item, "Open_1", 0)}, Length " +
            $"{Host.Weight(item, "Length_0", 1)}, Broken (cleared) {Host.Weight(item, "Broken_0", 2)}");

        // Open raises the maker's registration and loading events, then Reload passes each kind
        // through its tab's UpdateSelectClothes and reads the bound values.
        CustomBase.Open(chara);
        var top = CustomBase.Instance.cvsClothes[(int)Kind.top];
        Then("Dress picked", () => top.UpdateSelectClothes(dress));
        Then("Open moved to 65", () => Host.Slider(Kind.top, 0).SetValue(65f));
        // Index 0 is the top. Each pick destroys the old object and builds a new one, so it is
        // read again here.
        Console.WriteLine($"  Open meshes: {Host.Weight(chara.objClothes[0], "Open_0", 0)}/{Host.Weight(chara.objClothes[0], "Open_1", 0)}");
        Then("Shirt picked", () => top.UpdateSelectClothes(shirt));
        Then("Jacket picked", () =>
        {
            top.UpdateSelectClothes(jacket);
            // The parts are stored in the current outfit, but they are worn only while the top's
            // Id is 1 or 2.
            top.FuncUpdateJacket(0, jacketBody);
            top.FuncUpdateJacket(1, jacketSleeves);
        }, 8);
        Then("Roll moved to 40", () => Host.Slider(Kind.top, 4).SetValue(40f), 8);
        Then("Dress picked again (its entry went with the shirt)", () => top.UpdateSelectClothes(dress));
        Then("Jacket again (the dress's 105 entry cleared its 210-212 entries)", () => top.UpdateSelectClothes(jacket), 8);

        // Both shoe kinds wear the same Boots item. Only the outer slider (cbs_slider_1130) moves,
        // and indexes 7 and 8 are compared.
        CustomBase.Instance.cvsClothes[(int)Kind.shoes_inner].UpdateSelectClothes(shoes);
        CustomBase.Instance.cvsClothes[(int)Kind.shoes_outer].UpdateSelectClothes(shoes);
        Engine.Step(3);
        // No frames pass between the move and the print.
        Host.Slider(Kind.shoes_outer, 0).SetValue(80f);
        Console.WriteLine($"Outer shoes Heel moved to 80: inner shoes {Host.Weight(chara.objClothes[7], "Heel_0", 0)}, " +
            $"outer {Host.Weight(chara.objClothes[8], "Heel_0", 0)}");

        Then("Dress picked (Open then moved to 65)", () => top.UpdateSelectClothes(dress));
        Host.Slider(Kind.top, 0).SetValue(65f);
        // In the maker this goes through Reload, which re-picks each tab's item for the new slot
        // and then has the sliders read again.
        Then("Outfit slot 1", () => chara.ChangeCoordinateType(1));
        Host.Slider(Kind.top, 0).SetValue(30f);
        Then("Open moved to 30 in slot 1, back to slot 0", () => chara.ChangeCoordinateType(0));
        Console.WriteLine($"  Open meshes: {Host.Weight(chara.objClothes[0], "Open_0", 0)}");
        // Close destroys the controls and clears the bound reads, so sliders exist again only
        // after the next Open.
        CustomBase.Close();

        CardsAndOutfits(chara, dress);
    }

    /// <summary>The weights set above go into a card and an outfit and come back.</summary>
    private static void CardsAndOutfits(ChaControl chara, ListInfoBase dress)
    {
        // The files go to the temp folder and are overwritten on each run.
        string File(string name) => Path.Combine(Path.GetTempPath(), name);
        // SaveCard raises OnCardBeingSaved before writing. Items are saved without Build and are
        // found again on load by category and Id.
        chara.SaveCard(File("chaF_001.card"));
        var fresh = Host.NewCharacter("chaF_002");
        // The maker is closed, so Reload puts the clothes on directly, not through the tabs.
        fresh.LoadCard(File("chaF_001.card"));
        Engine.Step(2);
        Console.WriteLine($"Card loaded on a fresh character: Open meshes {Host.Weight(fresh.objClothes[0], "Open_0", 0)}");

        var plain = Host.NewCharacter("chaF_003");
        plain.ChangeClothes((int)Kind.top, dress);
        plain.SaveCard(File("plain.card"));
        plain.SaveCoordinate(File("plain.coord"));
        // ChaFile.Load reads the card back, and the key checked is the plug-in's id in the card's
        // ext.
        Console.WriteLine($"Card saved with no entries holds plug-in data: {ChaFile.Load(File("plain.card")).ext.ContainsKey(ClothingBlendShape.GUID)}");

        Then("Card in the maker, slot 0", () => CustomBase.Open(fresh));
        // This saves the current slot, 0, after raising OnCoordinateBeingSaved.
        fresh.SaveCoordinate(File("slot0.coord"));
        Then("Slot 1", () => fresh.ChangeCoordinateType(1));
        // The file replaces slot 1 with a new object and raises OnCoordinateBeingLoaded. Reload
        // then refreshes the tabs and sliders.
        Then("Slot 0's outfit loaded into slot 1", () => fresh.LoadCoordinate(File("slot0.coord")));
        Then("Slot 0 keeps its own", () => fresh.ChangeCoordinateType(0));
        Then("Outfit without entries loaded into slot 0", () => fresh.LoadCoordinate(File("plain.coord")));
        CustomBase.Close();
    }
}
