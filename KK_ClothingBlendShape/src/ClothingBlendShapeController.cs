/*
 * Keeps a per-character list of blend-shape weight records, keyed by coordinate slot, item
 * category and an outer-shoe flag. It applies those records to ChaClothesBlendShape components,
 * which register themselves through SetClothes. AddClothesData, RemoveClothesData and
 * SetClothesDataWeight edit the records of the active coordinate, and GetClothesData reads them.
 * UpdateClothes and SetMeshWeight push the weights onto the meshes. The card stores the whole
 * list, while coordinate files store only the active slot's records; both use MessagePack under
 * the key ClothesDataSet.
 */
using ExtensibleSaveFormat;
using KKAPI;
using KKAPI.Chara;
using MessagePack;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace KK_ClothingBlendShape
{
    /// <summary>
    /// One weight record. ShapeWeight holds one weight per component slot, and all four start at 20
    /// to match the value the component sets in Awake.
    /// </summary>
    [Serializable]
    [MessagePackObject(false)]
    public class BlendShapeData
    {
        [Key("Coordinate")]
        public int Coordinate;

        [Key("Category")]
        public int Category;

        [Key("ShoesType")]
        public int ShoesType;

        [Key("ShapeWeight")]
        public float[] ShapeWeight = new float[] {20f, 20f, 20f, 20f};

        public BlendShapeData(int coordinate, int category, int shoesType)
        {
            Coordinate = coordinate;
            Category = category;
            ShoesType = shoesType;
        }
    }

    public class ClothingBlendShapeController : CharaCustomFunctionController
    {
        /// <summary>
        /// Records are meant to be unique per Coordinate, Category and ShoesType. AddClothesData
        /// adds only when no match exists, and lookups take the first match.
        /// </summary>
        private List<BlendShapeData> ClothesDataSet = new List<BlendShapeData>();

        /// <summary>
        /// ShapesComp is indexed by clothes kind and sized 9, and ShapesCompSub is indexed by part
        /// and sized 3. Both arrays are reallocated on every reload.
        /// </summary>
        internal ChaClothesBlendShape[] ShapesComp;
        internal ChaClothesBlendShape[] ShapesCompSub;


        /// <summary>
        /// Every lookup and removal filters on this value, so edits touch only the coordinate that
        /// is currently worn.
        /// </summary>
        private int CoordinateType { get { return ChaControl.fileStatus.coordinateType; } }

        /// <summary>
        /// This is true only when the current top's item name equals one of the two fixed names.
        /// </summary>
        internal bool IsSubParts { get { return ChaControl.infoClothes[(int)ChaFileDefine.ClothesKind.top].Name == "ジャケットタイプ" || ChaControl.infoClothes[(int)ChaFileDefine.ClothesKind.top].Name == "セーラータイプ"; } }

        
        internal void SetClothesDataWeight(ListInfoBase listInfo, int clothesKind, int infoIndex, float weight)
        {
            try
            {
                if (ClothesDataSet?.Count > 0)
                {
                    // The flag is 1 only for shoes_outer, which keeps outer-shoe records apart
                    // from other records with the same category.
                    var shoesType = clothesKind == (int)ChaFileDefine.ClothesKind.shoes_outer ? 1 : 0;

                    BlendShapeData data = ClothesDataSet.FirstOrDefault((x) => x.Coordinate == CoordinateType && x.Category == listInfo.Category && x.ShoesType == shoesType);

                    // If no record matches, data is null, and an infoIndex outside 0 to 3 runs
                    // past ShapeWeight. Either case throws, the empty catch absorbs the exception,
                    // and the weight is not stored.
                    data.ShapeWeight[infoIndex] = weight;
                }
            }
            catch { }
        }

        internal BlendShapeData GetClothesData(ListInfoBase listInfo, int clothesKind)
        {
            if (listInfo == null)
                return null;

            var shoesType = clothesKind == (int)ChaFileDefine.ClothesKind.shoes_outer ? 1 : 0;

            // With an empty list, a fresh record with all weights at 20 is returned but not
            // stored. With a non-empty list, a missing match returns null, and SetMeshWeight then
            // does nothing.
            if (ClothesDataSet?.Count > 0)
            {
                return ClothesDataSet.FirstOrDefault((x) => x.Coordinate == CoordinateType && x.Category == listInfo.Category && x.ShoesType == shoesType);
            }
            else
                return new BlendShapeData(CoordinateType, listInfo.Category, shoesType);
        }

        internal void AddClothesData(ListInfoBase listInfo, int clothesKind)
        {
            if (listInfo == null)
                return;

            var shoesType = clothesKind == (int)ChaFileDefine.ClothesKind.shoes_outer ? 1 : 0;

            // それぞれのカテゴリは排他的
            if (clothesKind == (int)ChaFileDefine.ClothesKind.top)
            {
                int[] ignoreCategory;
                // Top categories form three mutually exclusive groups: 105, 200 to 202, and 210 to
                // 212. For example, adding 201 removes this coordinate's records for 105 and 210
                // to 212 under both shoe flags. Any other category below 210 takes the same
                // branch.
                if (listInfo.Category == 105)
                    ignoreCategory = new[] {200, 201, 202, 210, 211, 212};
                else if (listInfo.Category < 210)
                    ignoreCategory = new[] { 105, 210, 211, 212 };
                else
                    ignoreCategory = new[] { 105, 200, 201, 202 };

                foreach (var category in ignoreCategory)
                {
                    // 全削除
                    ClothesDataSet.RemoveAll((x) => x.Coordinate == CoordinateType && x.Category == category);
                }
            }

            // A record is added only when none matches, so choosing the same category again keeps
            // its existing weights.
            if (!ClothesDataSet.Any((x) => x.Coordinate == CoordinateType && x.Category == listInfo.Category && x.ShoesType == shoesType))
            {
                ClothesDataSet.Add(new BlendShapeData(CoordinateType, listInfo.Category, shoesType));
            }
        }

        internal void RemoveClothesData(ListInfoBase listInfo, int clothesKind)
        {
            if (listInfo == null)
                return;

            int[] removeCategory = new int[1];
            // Removing 105 also clears 200 to 202 and 210 to 212. Any other category removes only
            // itself. In both cases only records with the same shoe flag are removed.
            if (listInfo.Category == 105)
                removeCategory = new[] { 105, 200, 201, 202, 210, 211, 212 };
            else
                removeCategory[0] = listInfo.Category;

            var shoesType = clothesKind == (int)ChaFileDefine.ClothesKind.shoes_outer ? 1 : 0;

            foreach (var category in removeCategory)
            {
                ClothesDataSet.RemoveAll((x) => x.Coordinate == CoordinateType && x.Category == category && x.ShoesType == shoesType);
            }
        }

        /// <summary>
        /// Drops every record for the active coordinate. The coordinate loader relies on this
        /// before it appends loaded records.
        /// </summary>
        public void RemoveCoordinate()
        {
            ClothesDataSet.RemoveAll((x) => x.Coordinate == CoordinateType);
        }


        internal void SetClothes(GameObject go, ChaClothesBlendShape comp)
        {
            // The object is searched among the parts first, then among the clothes, and an object
            // found in neither is ignored. Parts are always treated as the top kind, so their shoe
            // flag is 0. OnReload must already have allocated both arrays.
            var index = Array.IndexOf(ChaControl.objParts, go);
            if (index != -1)
            {
                ShapesCompSub[index] = comp;
                SetMeshWeight(ShapesCompSub[index], GetClothesData(ChaControl.infoParts[index], (int)ChaFileDefine.ClothesKind.top));
                return;
            }

            index = Array.IndexOf(ChaControl.objClothes, go);
            if (index != -1)
            {
                ShapesComp[index] = comp;
                SetMeshWeight(ShapesComp[index], GetClothesData(ChaControl.infoClothes[index], index));
            }
        }

        internal void UpdateClothes(int clothesKind)
        {
            if (!ChaControl.objClothes[clothesKind])
                return;

            // A top whose item Id is 1 or 2 is applied through the part components instead of
            // ShapesComp.
            if (clothesKind == (int)ChaFileDefine.ClothesKind.top && (ChaControl.infoClothes[clothesKind].Id == 1 || ChaControl.infoClothes[clothesKind].Id == 2))
            {
                UpdateClothesSub();
                return;
            }

            if (!ShapesComp[clothesKind])
                return;

            SetMeshWeight(ShapesComp[clothesKind], GetClothesData(ChaControl.infoClothes[clothesKind], clothesKind));
        }

        private void UpdateClothesSub()
        {
            // 片側だけジャケットを着ている場合もあり。
            for (var p = 0; p < ChaControl.objParts.Length; p++)
            {
                // Each part is refreshed independently, and parts without an object or a
                // registered component are skipped.
                if (ChaControl.objParts[p] && ShapesCompSub[p])
                {
                    SetMeshWeight(ShapesCompSub[p], GetClothesData(ChaControl.infoParts[p], (int)ChaFileDefine.ClothesKind.top));
                }
            }
        }

        private void SetMeshWeight(ChaClothesBlendShape comp, BlendShapeData data)
        {
            if (comp && data != null)
            {
                // Slot i of the component takes ShapeWeight[i], and slots with a blank name are
                // skipped. For example, with ShapeWeight {20, 50, 20, 20}, every mesh of slot 1
                // gets weight 50 on its shape index.
                for (int dataSetIndex = 0; dataSetIndex < comp.DataSet.Length; dataSetIndex++)
                {
                    if (!string.IsNullOrEmpty(comp.DataSet[dataSetIndex].name))
                    {
                        for (int meshIndex = 0; meshIndex < comp.DataSet[dataSetIndex].meshes.Length; meshIndex++)
                        {
                            comp.DataSet[dataSetIndex].meshes[meshIndex].SetBlendShapeWeight(comp.DataSet[dataSetIndex].shapeIndex, data.ShapeWeight[dataSetIndex]);
                        }
                    }
                }
            }
        }

        protected override void OnCardBeingSaved(GameMode currentGameMode)
        {
            // An empty list writes null, so the card carries no data for this plugin.
            if (ClothesDataSet?.Count > 0)
            {
                try
                {
                    var pluginData = new PluginData()
                    {
                        version = 1
                    };

                    pluginData.data.Add(nameof(ClothesDataSet), MessagePackSerializer.Serialize(ClothesDataSet));

                    SetExtendedData(pluginData);
                }
                catch (Exception ex)
                {
                    ClothingBlendShape.Logger.LogError(ex);
                }
            }
            else
                SetExtendedData(null);
        }

        protected override void OnReload(GameMode currentGameMode)
        {
            ClothesDataSet.Clear();

            // The component arrays are recreated empty, so components must register again through
            // SetClothes after a reload.
            ShapesComp = new ChaClothesBlendShape[9];
            ShapesCompSub = new ChaClothesBlendShape[3];
            var pluginData = GetExtendedData();
            if (pluginData != null)
            {
                try
                {
                    if (pluginData.data.TryGetValue(nameof(ClothesDataSet), out var tmp) && tmp != null)
                    {
                        // The stored list replaces the field outright. If reading fails, the
                        // already cleared list stays empty and the error is logged.
                        ClothesDataSet = MessagePackSerializer.Deserialize<List<BlendShapeData>>((byte[])tmp);
                    }
                }
                catch (Exception ex)
                {
                    ClothingBlendShape.Logger.LogError(ex);
                }
            }
        }

        protected override void OnCoordinateBeingLoaded(ChaFileCoordinate coordinate)
        {
            var pluginData = GetCoordinateExtendedData(coordinate);

            // A coordinate without plugin data clears this slot's records, leaving it with none.
            if (pluginData != null)
            {
                try
                {
                    if (pluginData.data.TryGetValue(nameof(ClothesDataSet), out var tmp) && tmp != null)
                    {
                        List<BlendShapeData> dataSet = MessagePackSerializer.Deserialize<List<BlendShapeData>>((byte[])tmp);

                        // Loaded records are retagged with the current slot, because their stored
                        // Coordinate values can name a different slot.
                        dataSet.ForEach(x => x.Coordinate = CoordinateType);
                        
                        // Old records for this slot are removed before the loaded ones are
                        // appended, so the slot holds exactly the file's records.
                        RemoveCoordinate();
                        ClothesDataSet.AddRange(dataSet);
                    }
                }
                catch (Exception ex)
                {
                    ClothingBlendShape.Logger.LogError(ex);
                }
            }
            else
                RemoveCoordinate();
        }

        protected override void OnCoordinateBeingSaved(ChaFileCoordinate coordinate)
        {
            // Only the active slot's records are written, and the loader retags their Coordinate
            // when they are read back.
            var clothesDataSet = ClothesDataSet.Where((x) => x.Coordinate == CoordinateType).ToList();
            if (clothesDataSet?.Count > 0)
            {
                try
                {
                    var pluginData = new PluginData()
                    {
                        version = 1
                    };

                    pluginData.data.Add(nameof(ClothesDataSet), MessagePackSerializer.Serialize(clothesDataSet));

                    SetCoordinateExtendedData(coordinate, pluginData);
                }
                catch (Exception ex)
                {
                    ClothingBlendShape.Logger.LogError(ex);
                }
            }
            else
                SetCoordinateExtendedData(coordinate, null);
        }
    }
}
