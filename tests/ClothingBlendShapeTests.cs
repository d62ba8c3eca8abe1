/*
 * Drives the clothing blend-shape plug-in through a maker session. Each test gets freshly loaded
 * plug-ins and a character opened in CustomBase, picks items through the maker's clothes tabs and
 * moves MakerSliders. It then steps Engine frames before checking blend-shape weights, slider
 * labels or saved card and outfit data. Pick and Slot step three frames after each change, so the
 * plug-in's frame-delayed work has run before anything is asserted. Log captures console output,
 * which is where Engine.Catch reports exceptions it swallows, so errors can be asserted as text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ChaCustom;
using HarmonyLib;
using KK_ClothingBlendShape;
using KKAPI.Maker;
using KKAPI.Maker.UI;
using MessagePack;
using UnityEngine;
using Xunit;

public sealed class ClothingBlendShapeTests : IDisposable
{
    /// <summary>
    /// Clothes-kind indices into chara.objClothes and the maker tabs: 0 is the top, 7 and 8 are
    /// inner and outer shoes.
    /// </summary>
    private const int Top = 0, InnerShoes = 7, OuterShoes = 8;
    /// <summary>
    /// Dress carries two named slots, Open and Bad; BadShapeIndexClearsTheSlot expects Bad's index
    /// to be out of range on mesh Bad_1.
    /// </summary>
    private static readonly ListInfoBase Dress = Host.ShapeItem(105, 20, "Dress", ("Open", 0, new[] { 2, 2 }), ("Bad", 2, new[] { 3, 2 }));
    private static readonly ListInfoBase Shirt = Host.Item(105, 21, "Shirt");
    /// <summary>
    /// Pick depends on these ids: an item with Id 2 sends its sub-parts through FuncUpdateJacket,
    /// and any other id sends them through FuncUpdateSailor.
    /// </summary>
    private static readonly ListInfoBase Jacket = Host.Item(105, 2, "ジャケットタイプ"), Sailor = Host.Item(105, 1, "セーラータイプ");
    private static readonly ListInfoBase JacketBody = Host.ShapeItem(210, 20, "JacketBody", ("Zip", 0, new[] { 1 }));
    private static readonly ListInfoBase JacketSleeves = Host.ShapeItem(211, 20, "JacketSleeves", ("Roll", 0, new[] { 1 }));
    private static readonly ListInfoBase SailorBody = Host.ShapeItem(200, 20, "SailorBody", ("Tie", 0, new[] { 1 }));
    private static readonly ListInfoBase Shoes = Host.ShapeItem(112, 20, "Shoes", ("Heel", 0, new[] { 1 }));

    /// <summary>
    /// Not readonly, because CardKeepsTheWeightsAndBringsThemBack swaps in a fresh character.
    /// </summary>
    private ChaControl chara;

    public ClothingBlendShapeTests()
    {
        Host.LoadPlugins();
        chara = Host.NewCharacter("chara");
        CustomBase.Open(chara);
    }

    public void Dispose()
    {
        // Guarded because some tests close the maker themselves before they end.
        if (CustomBase.Instance)
            CustomBase.Close();
    }

    private static string File(string name) => Path.Combine(Path.GetTempPath(), "cbs_test_" + name);
    private static MakerSlider Slider(int kind, int index) => Host.Slider((ChaFileDefine.ClothesKind)kind, index);
    /// <summary>
    /// Reads the labels of the first count sliders of a kind; the assertions treat "-" as a hidden
    /// slider and "Name=weight" as a shown one.
    /// </summary>
    private static string[] Shown(int kind, int count = 4) => Enumerable.Range(0, count).Select(i => Host.Shown(Slider(kind, i))).ToArray();
    private float Weight(int kind, string mesh, int index = 0) => Host.Weight(chara.objClothes[kind], mesh, index);

    /// <summary>Picks an item in a maker tab, with the top's sub-parts, and waits for the plug-in.</summary>
    private static void Pick(int kind, ListInfoBase info, params ListInfoBase[] parts)
    {
        var tab = CustomBase.Instance.cvsClothes[kind];
        tab.UpdateSelectClothes(info);
        for (var part = 0; part < parts.Length; part++)
        {
            if (info.Id == 2)
                tab.FuncUpdateJacket(part, parts[part]);
            else
                tab.FuncUpdateSailor(part, parts[part]);
        }
        // Three frames are enough for every check below that follows a Pick.
        Engine.Step(3);
    }

    private void Slot(int slot)
    {
        chara.ChangeCoordinateType(slot);
        Engine.Step(3);
    }

    private static string Log(Action action)
    {
        var console = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);
        try
        {
            action();
        }
        finally
        {
            // Restored in finally, so an action that throws does not leave later output redirected
            // into the writer.
            Console.SetOut(console);
        }
        return log.ToString();
    }

    [Fact]
    public void LoadingPatchesTheTabsAddsTheControllerAndBuildsSliders()
    {
        Assert.Equal(ClothingBlendShape.GUID, chara.GetComponent<ClothingBlendShapeController>().ExtendedDataId);
        foreach (var method in new[] { "UpdateSelectClothes", "FuncUpdateJacket", "FuncUpdateSailor" })
            Assert.Contains(Harmony.GetPatchInfo(AccessTools.Method(typeof(CvsClothes), method)).Postfixes, p => p.owner == ClothingBlendShape.GUID);
        // Expects 36 sliders, read as eight for the top (two groups of four, as Shown(Top, 8)
        // uses) plus four for each of seven other kinds.
        Assert.Equal(8 + 7 * 4, MakerAPI.Controls.OfType<MakerSlider>().Count());
        Assert.Same(Host.Plugin<ClothingBlendShape>(), Slider(Top, 7).Owner);
    }

    [Fact]
    public void ItemWakesWithTwentyAndTwoFramesLaterGetsTheStoredWeights()
    {
        Pick(Top, Dress);
        Slider(Top, 0).SetValue(65f);
        CustomBase.Close();
        // With the maker closed, the outfit reload alone must bring back the stored weight.
        chara.ChangeCoordinateType(0);

        // Trace: after one frame the freshly built item holds the default 20; after the second
        // frame it holds the stored 65.
        Engine.Step();
        Assert.Equal(20f, Weight(Top, "Open_1"));
        Engine.Step();
        Assert.Equal(65f, Weight(Top, "Open_1"));
    }

    [Fact]
    public void BadShapeIndexClearsTheSlot()
    {
        var log = Log(() => Pick(Top, Dress));

        Assert.Contains("Mesh [Bad_1] BlendShape index is out of range.", log);
        // Only the valid slot stays visible; the bad slot's label is hidden and its weight on
        // Bad_0 stays 0.
        Assert.Equal(new[] { "Open=20", "-", "-", "-" }, Shown(Top));
        Assert.Equal(0f, Weight(Top, "Bad_0", 2));
    }

    [Fact]
    public void PickedItemShowsItsNamedSlotsAndOthersHideThem()
    {
        Pick(Top, Dress);
        Assert.Equal(new[] { "Open=20", "-", "-", "-" }, Shown(Top));
        Pick(Top, Shirt);
        // An item without named slots hides all four sliders of the kind.
        Assert.Equal(new[] { "-", "-", "-", "-" }, Shown(Top));
    }

    [Fact]
    public void MovingASliderSetsEveryMeshOfItsSlot()
    {
        Pick(Top, Dress);
        Slider(Top, 0).SetValue(65.4f);

        // One slider drives both meshes of the slot, and its label rounds the weight: 65.4 reads
        // as 65.
        Assert.Equal(new[] { 65.4f, 65.4f }, new[] { Weight(Top, "Open_0"), Weight(Top, "Open_1") });
        Assert.Equal("Open=65", Shown(Top)[0]);
    }

    [Fact]
    public void TopCategoriesExcludeEachOther()
    {
        // Each tuple holds a top, its sub-parts and the slider under test; the jacket's slider 4
        // is the first of its second group, and the sailor's second part is null.
        var tops = new[] { (Dress, new ListInfoBase[0], 0), (Jacket, new[] { JacketBody, JacketSleeves }, 4), (Sailor, new[] { SailorBody, null }, 0) };
        foreach (var (top, parts, slider) in tops)
            foreach (var (other, otherParts, _) in tops.Where(t => t.Item1 != top))
            {
                // For each ordered pair of distinct tops (six runs), a weight set on one top must
                // not survive a switch to another and back; the slider returns to the default 20.
                Pick(Top, top, parts);
                Slider(Top, slider).SetValue(40f);
                Pick(Top, other, otherParts);
                Pick(Top, top, parts);
                Assert.EndsWith("=20", Host.Shown(Slider(Top, slider)));
            }
    }

    [Fact]
    public void OuterShoesAreKeptApartFromInnerShoes()
    {
        var log = Log(() =>
        {
            Pick(InnerShoes, Shoes);
            Pick(OuterShoes, Shoes);
            Slider(OuterShoes, 0).SetValue(80f);
            Slot(0);
        });

        // Both kinds use the same shoe item, so any error that Engine.Catch logs while handling
        // them would fail the test.
        Assert.DoesNotContain("[Error", log);
        // The outer shoes' 80 must not reach the inner shoes, which keep 20.
        Assert.Equal((20f, 80f), (Weight(InnerShoes, "Heel_0"), Weight(OuterShoes, "Heel_0")));
    }

    [Fact]
    public void EachOutfitSlotKeepsItsOwnWeights()
    {
        Pick(Top, Dress);
        Slider(Top, 0).SetValue(65f);
        Slot(1);
        Pick(Top, Dress);
        Slider(Top, 0).SetValue(30f);
        Slot(0);

        // Slot 0 set 65 and slot 1 set 30; returning to each slot restores both its label and its
        // mesh weight.
        Assert.Equal(("Open=65", 65f), (Shown(Top)[0], Weight(Top, "Open_0")));
        Slot(1);
        Assert.Equal(("Open=30", 30f), (Shown(Top)[0], Weight(Top, "Open_0")));
    }

    [Fact]
    public void JacketAndSailorSubPartsEachGetASliderGroup()
    {
        Pick(Top, Jacket, JacketBody, JacketSleeves);
        Slider(Top, 4).SetValue(40f);
        chara.ChangeCoordinateType(0);
        // Two frames after the reload the sub-part weights are set; the labels are checked one
        // frame later.
        Engine.Step(2);

        Assert.Equal((20f, 40f), (Host.Weight(chara.objParts[0], "Zip_0", 0), Host.Weight(chara.objParts[1], "Roll_0", 0)));
        Engine.Step();
        // Body and sleeves each get their own group of four sliders: Zip in slider 0, Roll in
        // slider 4.
        Assert.Equal(new[] { "Zip=20", "-", "-", "-", "Roll=40", "-", "-", "-" }, Shown(Top, 8));
        Pick(Top, Sailor, SailorBody, null);
        // Switching to the sailor top leaves only its body slot visible, since its second part is
        // null.
        Assert.Equal(new[] { "Tie=20", "-", "-", "-", "-", "-", "-", "-" }, Shown(Top, 8));
    }

    [Fact]
    public void CardKeepsTheWeightsAndBringsThemBack()
    {
        Pick(Top, Dress);
        Slider(Top, 0).SetValue(65f);
        chara.SaveCard(File("card"));
        CustomBase.Close();

        // A character that never opened the maker must get the weight from the card alone, after
        // two frames.
        chara = Host.NewCharacter("fresh");
        chara.LoadCard(File("card"));
        Engine.Step(2);
        Assert.Equal(65f, Weight(Top, "Open_0"));
        CustomBase.Open(chara);
        Engine.Step(3);
        Assert.Equal("Open=65", Shown(Top)[0]);
    }

    [Fact]
    public void OutfitLoadedIntoAnotherSlotReplacesItsWeights()
    {
        Pick(Top, Dress);
        Slider(Top, 0).SetValue(65f);
        chara.SaveCoordinate(File("slot0"));
        Slot(1);
        Pick(Top, Dress);
        Slider(Top, 0).SetValue(30f);
        // Loading slot 0's saved outfit while in slot 1 replaces the 30 with the saved 65.
        chara.LoadCoordinate(File("slot0"));
        Engine.Step(3);

        Assert.Equal(("Open=65", 65f), (Shown(Top)[0], Weight(Top, "Open_0")));
    }

    [Fact]
    public void NoEntriesSaveNoDataAndSuchAnOutfitClearsTheSlot()
    {
        // This character never enters the maker, so it has no entries, and its card must carry no
        // extended data under the plug-in's GUID.
        var plain = Host.NewCharacter("plain");
        plain.ChangeClothes(Top, Dress);
        plain.SaveCard(File("plain_card"));
        plain.SaveCoordinate(File("plain"));
        Assert.False(ChaFile.Load(File("plain_card")).ext.ContainsKey(ClothingBlendShape.GUID));

        Pick(Top, Dress);
        Slider(Top, 0).SetValue(65f);
        // An outfit without data resets the slot to the default 20 instead of keeping the 65 set
        // just before.
        chara.LoadCoordinate(File("plain"));
        Engine.Step(3);
        Assert.Equal("Open=20", Shown(Top)[0]);
    }

    [Fact]
    public void OutfitHoldsOnlyTheCurrentSlotsEntries()
    {
        Pick(Top, Dress);
        Slot(1);
        Pick(Top, Dress);
        Pick(OuterShoes, Shoes);
        chara.SaveCoordinate(File("slot1"));

        var saved = ChaFileCoordinate.Load(File("slot1")).ext[ClothingBlendShape.GUID].data["ClothesDataSet"];
        var entries = MessagePackSerializer.Deserialize<List<BlendShapeData>>((byte[])saved);
        // Slot 0's dress entry is left out; each entry holds coordinate, category and shoe type,
        // with outer shoes saved as shoe type 1.
        Assert.Equal(new[] { (1, 105, 0), (1, 112, 1) }, entries.Select(e => (e.Coordinate, e.Category, e.ShoesType)));
    }
}
