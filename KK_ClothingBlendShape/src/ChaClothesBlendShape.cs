/*
 * Holds up to four blend-shape slots set on a clothing object, each made of a display name, a set
 * of skinned meshes and a shape index. On Awake it packs the slots into DataSet and checks each
 * index against every mesh. A slot that passes starts at weight 20; a slot that fails has its name
 * blanked. Two frames later the component hands itself to the ClothingBlendShapeController found
 * among its parents, which drives the weights from then on.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using UnityEngine;

namespace KK_ClothingBlendShape
{
    /// <summary>
    /// BlendShape設定をキャラに付与するコンポーネント
    /// </summary>
    public class ChaClothesBlendShape : MonoBehaviour
    {
        /// <summary>
        /// The three fields ending in 01 form slot 0, and the 02, 03 and 04 groups form slots 1 to
        /// 3.
        /// </summary>
        [SerializeField, Tooltip("キャラクリのスライダー名称。空欄で非表示")]
        private string ItemName01;

        [SerializeField, Tooltip("複数メッシュはモデリング時にインデックス番号を合わせる")]
        private SkinnedMeshRenderer[] Meshes01;

        [SerializeField, Tooltip("ブレンドシェイプのインデックス")]
        private int BlendShapeIndex01;

        [Space(15), SerializeField]
        private string ItemName02;

        [SerializeField]
        private SkinnedMeshRenderer[] Meshes02;

        [SerializeField]
        private int BlendShapeIndex02;

        [Space(15), SerializeField]
        private string ItemName03;

        [SerializeField]
        private SkinnedMeshRenderer[] Meshes03;

        [SerializeField]
        private int BlendShapeIndex03;

        [Space(15), SerializeField]
        private string ItemName04;

        [SerializeField]
        private SkinnedMeshRenderer[] Meshes04;

        [SerializeField]
        private int BlendShapeIndex04;

        /// <summary>
        /// Slot order matters, because the controller pairs DataSet[i] with
        /// BlendShapeData.ShapeWeight[i].
        /// </summary>
        private Data[] dataSet;
        
        internal Data[] DataSet
        {
            get { return dataSet; }
            private set { dataSet = value; }
        }

        private void Awake()
        {
            DataSet = new Data[]
            {
                new Data() { name = ItemName01, meshes = Meshes01, shapeIndex = BlendShapeIndex01 },
                new Data() { name = ItemName02, meshes = Meshes02, shapeIndex = BlendShapeIndex02 },
                new Data() { name = ItemName03, meshes = Meshes03, shapeIndex = BlendShapeIndex03 },
                new Data() { name = ItemName04, meshes = Meshes04, shapeIndex = BlendShapeIndex04 }
            };

            for (int i = 0; i < DataSet.Length; i++)
            {
                if (BlendShapeIndexExists(DataSet[i]))
                {
                    // The weight of 20 matches the starting value of every
                    // BlendShapeData.ShapeWeight entry.
                    for (int j = 0; j < DataSet[i].meshes.Length; j++)
                    {
                        // 「もしもの時」用
                        DataSet[i].meshes[j].SetBlendShapeWeight(DataSet[i].shapeIndex, 20f);
                    }
                }
                else
                {
                    // A blank name marks the slot as unusable, so SetMeshWeight skips it and
                    // ItemNameExists does not count it.
                    DataSet[i].name = string.Empty;
                }
            }

            StartCoroutine(SetController());
        }

        private IEnumerator SetController()
        {
            // The two skipped frames delay the parent lookup and the SetController call until
            // after Awake has finished.
            yield return null;
            yield return null;
            var controller = gameObject.GetComponentInParent<ClothingBlendShapeController>();
            if (controller != null)
            {
                controller.SetClothes(gameObject, this);
            }
        }

        /// <summary>
        /// The loop checks every mesh without stopping early, so each out-of-range mesh gets
        /// logged. For example, a mesh with 3 shapes fails for index 3, because its valid indices
        /// are 0 to 2.
        /// </summary>
        private bool BlendShapeIndexExists(Data data)
        {
            var result = true;

            foreach (var item in data.meshes)
            {
                if (item.sharedMesh.blendShapeCount <= data.shapeIndex)
                {
                    ClothingBlendShape.Logger.LogDebug($"ChaClothesBlendShape: Mesh [{item.name}] BlendShape index is out of range.");
                    result = false;
                }
            }

            return result;
        }

        /// <summary>
        /// This is true when at least one slot keeps a name. With four slots and three blank names,
        /// Count gives 3, not 4, so the result is true.
        /// </summary>
        internal bool ItemNameExists { get { return DataSet.Count((Data x) => string.IsNullOrEmpty(x.name)) != DataSet.Length; } }

        internal class Data
        {
            internal string name;
            internal SkinnedMeshRenderer[] meshes;
            internal int shapeIndex;
        }
    }
}
