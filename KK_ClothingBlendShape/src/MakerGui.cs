/*
 * Builds and drives the character maker's blend-shape sliders for each clothing kind. The controls
 * are created when sub-categories are registered, then hidden and given cached label fields when
 * the maker finishes loading, and released on exit. After a clothing change, InitComp shows or
 * hides each group of four sliders based on the registered components. It also loads the slider
 * values from the controller and adds or removes the controller's stored entry. Slider reads and
 * writes go through GetListInfo, so top sub-parts and ordinary clothing share one lookup path.
 */
using HarmonyLib;
using KKAPI.Chara;
using KKAPI.Maker;
using KKAPI.Maker.UI;
using KKAPI.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UniRx;
using UnityEngine;

namespace KK_ClothingBlendShape
{
    public class MakerGui
    {
        internal static void Initialize()
        {
            // MakerAPI_MakerFinishedLoading reads controlObjs, which
            // MakerAPI_RegisterCustomSubCategories must have filled first; both index it by
            // clothing kind.
            MakerAPI.RegisterCustomSubCategories += MakerAPI_RegisterCustomSubCategories;
            MakerAPI.MakerFinishedLoading += MakerAPI_MakerFinishedLoading;
            MakerAPI.MakerExiting += MakerAPI_MakerExiting;
        }

        private static void MakerAPI_MakerExiting(object sender, EventArgs e)
        {
            // Clearing the cached controller makes GetListInfo and InitComp look it up again for
            // the character of the next maker session.
            controlObjs = null;
            controller = null;
        }

        /// <summary>
        /// Every slider starts hidden and only appears once UpdateGui finds a named slot. Text
        /// fields are cached here because the controls exist only after the maker has loaded.
        /// </summary>
        private static void MakerAPI_MakerFinishedLoading(object sender, EventArgs e)
        {
            for (int i = 0; i < controlObjs.Length; i++)
            {
                // Inner shoes get no controls, so their entry in controlObjs stays null and must
                // be skipped everywhere.
                if (i != (int)ChaFileDefine.ClothesKind.shoes_inner)
                {
                    // Labels are collected in slider order, so TMPro[k] is the text field of
                    // sliders[k], which UpdateGui relies on.
                    var list = new List<TextMeshProUGUI>();
                    for (int j = 0; j < controlObjs[i].sliders.Length; j++)
                    {
                        list.Add(controlObjs[i].sliders[j].ControlObject.GetComponentInChildren<TextMeshProUGUI>());
                        controlObjs[i].sliders[j].Visible.OnNext(false);
                    }
                    controlObjs[i].TMPro = list.ToArray();
                    Array.ForEach(controlObjs[i].separators, x => x.Visible.OnNext(false));
                }
            }
        }

        /// <summary>
        /// Holds one clothing kind's controls: up to eight sliders, their label fields at the same
        /// indexes, and one separator per group of four sliders.
        /// </summary>
        class ControlObj
        {
            internal MakerSlider[] sliders;
            internal TextMeshProUGUI[] TMPro;
            internal MakerSeparator[] separators;
        }

        /// <summary>
        /// Indexed by clothing kind with nine entries; null until sub-categories are registered and
        /// again after the maker exits.
        /// </summary>
        private static ControlObj[] controlObjs;

        /// <summary>
        /// Built-in maker sub-category names in clothing-kind order; the loop index over this array
        /// is also the clothes kind passed to the controller.
        /// </summary>
        static readonly string[] subCategory =
        {
            "tglTop",
            "tglBot",
            "tglBra",
            "tglShorts",
            "tglGloves",
            "tglPanst",
            "tglSocks",
            "tglInnerShoes",
            "tglOuterShoes"
        };

        private static ClothingBlendShapeController controller;

        /// <summary>
        /// Matches the nine entries of subCategory.
        /// </summary>
        private const int length_subCate = 9;

        private static void MakerAPI_RegisterCustomSubCategories(object sender, RegisterSubCategoriesEvent e)
        {
            controlObjs = new ControlObj[length_subCate];

            for (int i = 0; i < subCategory.Length; i++)
            {
                // Copied into locals so that each slider's bound lambdas keep their own indexes
                // rather than sharing the loop variable.
                var index0 = i;
                if (index0 != (int)ChaFileDefine.ClothesKind.shoes_inner)
                {
                    List<MakerSlider> sliders = new List<MakerSlider>();
                    List<MakerSeparator> separators = new List<MakerSeparator>();
                    var maker = MakerConstants.GetBuiltInCategory("03_ClothesTop", subCategory[index0]);

                    // The top gets 8 sliders, four for each of the two sub-parts; every other kind
                    // gets 4.
                    var numOfControl = index0 == (int)ChaFileDefine.ClothesKind.top ? 8 : 4;
                    for (int j = 0; j < numOfControl; j++)
                    {
                        var index1 = j;
                        // Sliders 0 to 3 use the first sub-part and sliders 4 to 7 the second;
                        // GetListInfo only uses this value for tops built from sub-parts.
                        var indexSub = index1 > 3 ? 1 : 0;
                        // 衣装カテゴリ番号 + j(0~7まで1ずつ増加) j > 3の時は2つ目のサブパーツ分
                        var blendShapeSlider = e.AddControl(new MakerSlider(maker, $"cbs_slider_{105 + index0}{index1}", 0f, 100f, 20f, ClothingBlendShape.Instance));

                        // Only the display is rounded, so a stored 20.6 reads as 21 while the
                        // slider keeps the fractional weight.
                        blendShapeSlider.ValueToString = f => Mathf.RoundToInt(f).ToString();
                        blendShapeSlider.StringToValue = txt => float.Parse(txt);

                        // The getter reads the weight for the current outfit slot and falls back
                        // to 20 when the list info or entry is missing or the lookup throws.
                        blendShapeSlider.BindToFunctionController<ClothingBlendShapeController, float>(ctrl =>
                        {
                            try
                            {
                                var data = ctrl.GetClothesData(GetListInfo(index0, indexSub), index0);
                                // Sliders 4 to 7 map back onto weights 0 to 3 of the second
                                // sub-part's entry.
                                return data != null ? data.ShapeWeight[index1 < 4 ? index1 : index1 - 4] : 20f;
                            }
                            catch (Exception ex)
                            {
                                ClothingBlendShape.Logger.LogDebug(ex);
                            }

                            return 20f;
                        }, (ctrl, weight) =>
                        {
                            try
                            {
                                // The weight is stored only when a matching entry already exists;
                                // UpdateClothes then reapplies whatever GetClothesData returns to
                                // the meshes.
                                ctrl.SetClothesDataWeight(GetListInfo(index0, indexSub), index0, index1 < 4 ? index1 : index1 - 4, weight);
                                ctrl.UpdateClothes(index0);
                            }
                            catch (Exception ex)
                            {
                                ClothingBlendShape.Logger.LogDebug(ex);
                            }
                        });

                        sliders.Add(blendShapeSlider);
                        // A separator follows each group of four, so the top gets two and every
                        // other kind gets one; UpdateGui picks them by sub-part index.
                        if (index1 == 3 || index1 == 7)
                            separators.Add(e.AddControl(new MakerSeparator(maker, ClothingBlendShape.Instance)));
                    }

                    // Stored at the clothing-kind index, which leaves the inner-shoes slot null.
                    controlObjs[index0] = new ControlObj
                    {
                        sliders = sliders.ToArray(),
                        separators = separators.ToArray()
                    };
                }
            }
        }

        private static ListInfoBase GetListInfo(int clothesKind, int subKind)
        {
            // The controller is cached until the maker exits, then cleared in
            // MakerAPI_MakerExiting.
            controller = controller ?? GetController(MakerAPI.GetCharacterControl());

            // A null result makes GetClothesData return null, so the slider getter falls back to
            // 20.
            if (!controller)
                return null;

            // For tops built from sub-parts, subKind picks the part whose list info keys the
            // stored entry; otherwise the main clothing info is used and subKind is ignored.
            if (clothesKind == (int)ChaFileDefine.ClothesKind.top && controller.IsSubParts)
                return controller.ChaControl.infoParts[subKind];

            return controller.ChaControl.infoClothes[clothesKind];
        }

        /// <summary>
        /// Runs a few frames after a clothing change, once the new item's component has registered
        /// with the controller.
        /// </summary>
        internal static void InitComp(int clothesKind)
        {
            // The controls may not exist outside a loaded maker, so nothing is done there.
            if (!MakerAPI.InsideAndLoaded)
                return;

            controller = controller ?? GetController(MakerAPI.GetCharacterControl());

            if (!controller)
                return;

            if (clothesKind == (int)ChaFileDefine.ClothesKind.top)
            {
                // Sub-part tops refresh both slider groups and their entries in InitCompSub and
                // skip the main-object path below.
                if (controller.IsSubParts)
                {
                    InitCompSub();
                    return;
                }

                // 着物サマーのボトムギャップ対策
                UpdateGui((int)ChaFileDefine.ClothesKind.top, 1);
            }

            // A subKind of -1 selects the main component and the first slider group.
            UpdateGui(clothesKind, -1);

            // Entries are only kept for items that expose at least one named slider, which keeps
            // saved data limited to such items.
            if (controller.ShapesComp[clothesKind] && controller.ShapesComp[clothesKind].ItemNameExists)
                controller.AddClothesData(controller.ChaControl.infoClothes[clothesKind], clothesKind);
            else
                controller.RemoveClothesData(controller.ChaControl.infoClothes[clothesKind], clothesKind);
        }

        /// <summary>
        /// For each of the two sub-parts, refreshes its slider group and keeps a stored entry only
        /// when its component exists and reports ItemNameExists; otherwise the entry is removed.
        /// </summary>
        private static void InitCompSub()
        {
            for (var j = 0; j < 2; j++)
            {
                UpdateGui((int)ChaFileDefine.ClothesKind.top, j);

                if (controller.ShapesCompSub[j])
                {
                    if (!controller.ShapesCompSub[j].ItemNameExists)
                    {
                        ClothingBlendShape.Logger.LogDebug(controller.ChaControl.infoParts[j].Name + " No item name.");
                        controller.RemoveClothesData(controller.ChaControl.infoParts[j], (int)ChaFileDefine.ClothesKind.top);
                        continue;
                    }
                    controller.AddClothesData(controller.ChaControl.infoParts[j], (int)ChaFileDefine.ClothesKind.top);
                    continue;
                }

                controller.RemoveClothesData(controller.ChaControl.infoParts[j], (int)ChaFileDefine.ClothesKind.top);
            }
        }

        /// <summary>
        /// Picks this plugin's controller among the character's behaviours by exact type, or
        /// returns null when there is none.
        /// </summary>
        private static ClothingBlendShapeController GetController(ChaControl chaControl)
        {
            if (!chaControl)
                return null;

            return CharacterApi.GetBehaviours(chaControl).FirstOrDefault(c => c.GetType() == typeof(ClothingBlendShapeController)) as ClothingBlendShapeController;
        }

        /// <summary>
        /// Refreshes one group of four sliders (visibility, label text and value) plus that group's
        /// separator.
        /// </summary>
        private static void UpdateGui(int clothesKind, int subKind)
        {
            // Only sub-part indexes 0 and 1 have slider groups; -1 means the main clothing object.
            // Inner shoes have no controls.
            if (subKind > 1 || clothesKind == (int)ChaFileDefine.ClothesKind.shoes_inner)
                return;

            ChaClothesBlendShape comp;
            if (subKind == -1)
            {
                comp = controller.ShapesComp[clothesKind];
                subKind = 0;
            }
            else
                comp = controller.ShapesCompSub[subKind];

            // For example, subKind 1 writes sliders 4, 5, 6 and 7 from weights 0 to 3.
            int sliderIndex = subKind * 4;

            // 着せ替え直後の default値用に data はこの位置
            var data = controller.GetClothesData(GetListInfo(clothesKind, subKind), clothesKind);

            // Each pass reads comp.DataSet[i] for i from 0 to 3, so a component is expected to
            // carry at least four slots.
            for (int i = 0; i < 4; i++)
            {
                // Hidden when there is no component or the slot has no name, which includes slots
                // cleared for a bad shape index.
                controlObjs[clothesKind].sliders[sliderIndex].Visible.OnNext(comp && !string.IsNullOrEmpty(comp.DataSet[i].name));
                // Without a component, the label falls back to the plain text cbs_slider.
                controlObjs[clothesKind].TMPro[sliderIndex].text = comp ? comp.DataSet[i].name : "cbs_slider";
                // When the controller has no entries yet, GetClothesData returns a fresh object,
                // so the sliders show 20 right after a change.
                controlObjs[clothesKind].sliders[sliderIndex].SetValue(data != null ? data.ShapeWeight[i] : 20f);

                sliderIndex++;
            }

            // The separator is visible only when the component exists and ItemNameExists is true.
            controlObjs[clothesKind].separators[subKind].Visible.OnNext(comp && comp.ItemNameExists);
        }
    }
}
