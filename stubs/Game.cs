// Stand-in for the game: the character (ChaControl) and its clothes, the clothes list, card and
// outfit files, and the character maker's clothes tabs (ChaCustom). Not the game itself.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using ChaCustom;
using ExtensibleSaveFormat;
using KKAPI.Chara;
using KKAPI.Maker;
using MessagePack;
using MessagePack.Resolvers;
using UnityEngine;

public static class ChaFileDefine
{
    /// <summary>Clothes categories 105 (top) to 111 (socks) in this order; both shoes are 112.</summary>
    public enum ClothesKind { top, bot, bra, shorts, gloves, panst, socks, shoes_inner, shoes_outer }
}

public static class ChaShader
{
    // Shader property ids.
    public static readonly int _alpha_a = 1, _alpha_b = 2;
}

/// <summary>An entry of the clothes list.</summary>
public class ListInfoBase
{
    public int Category { get; set; }
    public int Id { get; set; }
    public string Name { get; set; }

    /// <summary>How the item is made: adds its parts and components to the new, inactive object.</summary>
    [IgnoreMember]
    public Action<GameObject> Build { get; set; }
}

/// <summary>The game's clothes list; files name items by category and id.</summary>
public static class ChaListControl
{
    public static readonly List<ListInfoBase> Infos = new List<ListInfoBase>();

    internal static ListInfoBase Find(ListInfoBase saved) =>
        saved == null ? null : Infos.FirstOrDefault(x => x.Category == saved.Category && x.Id == saved.Id);
}

public class ChaFileStatus
{
    public int coordinateType;
}

/// <summary>An outfit: the clothes of the nine kinds, the top's three sub-parts, and plug-in data.</summary>
public class ChaFileCoordinate
{
    public ListInfoBase[] clothes = new ListInfoBase[9];
    public ListInfoBase[] parts = new ListInfoBase[3];
    public Dictionary<string, PluginData> ext = new Dictionary<string, PluginData>();

    public static ChaFileCoordinate Load(string path) => ChaFile.Read<ChaFileCoordinate>(path).Resolved();

    internal ChaFileCoordinate Resolved()
    {
        clothes = clothes.Select(ChaListControl.Find).ToArray();
        parts = parts.Select(ChaListControl.Find).ToArray();
        return this;
    }
}

/// <summary>A card: the outfit slots and plug-in data.</summary>
public class ChaFile
{
    public ChaFileCoordinate[] coordinate = Enumerable.Range(0, 7).Select(_ => new ChaFileCoordinate()).ToArray();
    public Dictionary<string, PluginData> ext = new Dictionary<string, PluginData>();

    public static ChaFile Load(string path)
    {
        var file = Read<ChaFile>(path);
        Array.ForEach(file.coordinate, c => c.Resolved());
        return file;
    }

    internal static T Read<T>(string path) => MessagePackSerializer.Deserialize<T>(File.ReadAllBytes(path), ContractlessStandardResolver.Options);
    internal static void Write<T>(string path, T value) => File.WriteAllBytes(path, MessagePackSerializer.Serialize(value, ContractlessStandardResolver.Options));
}

public class ChaControl : MonoBehaviour
{
    public GameObject[] objClothes = new GameObject[9];
    public GameObject[] objParts = new GameObject[3];
    public ListInfoBase[] infoClothes = new ListInfoBase[9];
    public ListInfoBase[] infoParts = new ListInfoBase[3];
    public ChaFileStatus fileStatus = new ChaFileStatus();
    public ChaFile chaFile = new ChaFile();
    public Material customMatBody;
    public int bodyBaseMaterialSets;

    private ChaFileCoordinate NowCoordinate => chaFile.coordinate[fileStatus.coordinateType];

    private void Awake() => CharacterApi.CharacterCreated(this);

    /// <summary>Puts the body material on the body; counted here, since nothing is drawn.</summary>
    public void SetBodyBaseMaterial() => bodyBaseMaterialSets++;

    public void ChangeClothes(int kind, ListInfoBase info)
    {
        NowCoordinate.clothes[kind] = info;
        PutOn(kind);
    }

    /// <summary>Sub-parts are worn only with a sailor (Id 1) or jacket (Id 2) top.</summary>
    public void ChangeParts(int part, ListInfoBase info)
    {
        NowCoordinate.parts[part] = info;
        PutOnPart(part);
    }

    public void ChangeCoordinateType(int type)
    {
        fileStatus.coordinateType = type;
        Reload();
    }

    public void SaveCard(string path)
    {
        CharacterApi.CardBeingSaved(this);
        ChaFile.Write(path, chaFile);
    }

    public void LoadCard(string path)
    {
        chaFile = ChaFile.Load(path);
        CharacterApi.CardLoaded(this);
        Reload();
    }

    /// <summary>Saves the current outfit slot.</summary>
    public void SaveCoordinate(string path)
    {
        var coordinate = NowCoordinate;
        CharacterApi.Raise(this, c => c.OnCoordinateBeingSaved(coordinate));
        ChaFile.Write(path, coordinate);
    }

    /// <summary>Loads an outfit into the current slot.</summary>
    public void LoadCoordinate(string path)
    {
        var coordinate = chaFile.coordinate[fileStatus.coordinateType] = ChaFileCoordinate.Load(path);
        CharacterApi.Raise(this, c => c.OnCoordinateBeingLoaded(coordinate));
        Reload();
    }

    /// <summary>Puts the current slot's clothes on anew; in the maker through its tabs, then the bound controls read again.</summary>
    internal void Reload()
    {
        var maker = CustomBase.Instance && CustomBase.Instance.chaCtrl == this;
        for (var kind = 0; kind < objClothes.Length; kind++)
        {
            if (maker)
                CustomBase.Instance.cvsClothes[kind].UpdateSelectClothes(NowCoordinate.clothes[kind]);
            else
                PutOn(kind);
        }
        if (maker)
            MakerAPI.ReadBoundValues();
    }

    private void PutOn(int kind)
    {
        infoClothes[kind] = NowCoordinate.clothes[kind];
        objClothes[kind] = Make(infoClothes[kind], transform, objClothes[kind]);
        if (kind == (int)ChaFileDefine.ClothesKind.top)
            for (var part = 0; part < objParts.Length; part++)
                PutOnPart(part);
    }

    private void PutOnPart(int part)
    {
        var top = infoClothes[(int)ChaFileDefine.ClothesKind.top];
        infoParts[part] = top != null && (top.Id == 1 || top.Id == 2) ? NowCoordinate.parts[part] : null;
        objParts[part] = Make(infoParts[part], objClothes[(int)ChaFileDefine.ClothesKind.top]?.transform, objParts[part]);
    }

    /// <summary>The item object is built inactive, goes under its parent, then wakes.</summary>
    private static GameObject Make(ListInfoBase info, Transform parent, GameObject old)
    {
        Destroy(old);
        if (info == null)
            return null;
        var item = new GameObject(info.Name);
        item.SetActive(false);
        info.Build?.Invoke(item);
        item.transform.SetParent(parent);
        item.SetActive(true);
        return item;
    }
}

namespace ChaCustom
{
    /// <summary>The character maker.</summary>
    public class CustomBase : MonoBehaviour
    {
        public static CustomBase Instance { get; private set; }

        public ChaControl chaCtrl;

        /// <summary>One tab a clothes kind, in ClothesKind order.</summary>
        public CvsClothes[] cvsClothes;

        /// <summary>Opens the maker on a character: controls are made, then each tab shows the worn item.</summary>
        public static void Open(ChaControl character)
        {
            Instance = new GameObject("CustomScene").AddComponent<CustomBase>();
            Instance.chaCtrl = character;
            Instance.cvsClothes = Enumerable.Range(0, 9).Select(kind =>
            {
                var tab = new GameObject("CvsClothes").AddComponent<CvsClothes>();
                tab.typeClothes = (ChaFileDefine.ClothesKind)kind;
                tab.transform.SetParent(Instance.transform);
                return tab;
            }).ToArray();
            MakerAPI.Enter();
            character.Reload();
        }

        public static void Close()
        {
            MakerAPI.Exit();
            Destroy(Instance.gameObject);
            Instance = null;
        }
    }

    public class CvsClothes : MonoBehaviour
    {
        public ChaFileDefine.ClothesKind typeClothes;

        /// <summary>Puts the picked item on.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateSelectClothes(ListInfoBase info) => CustomBase.Instance.chaCtrl.ChangeClothes((int)typeClothes, info);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FuncUpdateJacket(int part, ListInfoBase info) => CustomBase.Instance.chaCtrl.ChangeParts(part, info);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FuncUpdateSailor(int part, ListInfoBase info) => CustomBase.Instance.chaCtrl.ChangeParts(part, info);
    }
}
