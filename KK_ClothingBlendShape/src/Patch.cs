/*
 * Hooks the maker's clothing screen so that three frames after a clothing, jacket or sailor-top
 * change, MakerGui.InitComp rebuilds the sliders and stored entries for that kind, skipping it
 * when no clothing object is present.
 */
using ChaCustom;
using HarmonyLib;
using UniRx;

namespace KK_ClothingBlendShape
{
    class Patch
    {
        /// <summary>
        /// typeClothes gives the clothing kind that just changed, used for both the object check
        /// and InitComp.
        /// </summary>
        [HarmonyPatch(typeof(CvsClothes), "UpdateSelectClothes")]
        [HarmonyPostfix]
        private static void UpdateSelectClothes(CvsClothes __instance) => 
            Observable.TimerFrame(3).Subscribe(_ =>
            {
                if (!CustomBase.Instance.chaCtrl.objClothes[(int)__instance.typeClothes])
                    return;

                // 衣装着せ替え3フレーム後、ChaClothesBlendShape登録後にIsSubParts判定、監視しかない
                MakerGui.InitComp((int)__instance.typeClothes);
            });

        /// <summary>
        /// Jacket and sailor changes both refresh the top kind in the same way.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(CvsClothes), "FuncUpdateJacket")]
        private static void FuncUpdateJacket() => 
            Observable.TimerFrame(3).Subscribe(_ =>
            {
                if (!CustomBase.Instance.chaCtrl.objClothes[(int)ChaFileDefine.ClothesKind.top])
                    return;

                MakerGui.InitComp((int)ChaFileDefine.ClothesKind.top);
            });

        [HarmonyPostfix, HarmonyPatch(typeof(CvsClothes), "FuncUpdateSailor")]
        private static void FuncUpdateSailor() => 
            Observable.TimerFrame(3).Subscribe(_ =>
            {
                if (!CustomBase.Instance.chaCtrl.objClothes[(int)ChaFileDefine.ClothesKind.top])
                    return;

                MakerGui.InitComp((int)ChaFileDefine.ClothesKind.top);
            });
    }
}
