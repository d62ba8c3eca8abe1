// Stand-in for the modding API: character controllers with their card and outfit events, and the
// maker's events and controls (sliders, separators) bound to a controller. Not the API itself.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using ChaCustom;
using ExtensibleSaveFormat;
using KKAPI.Chara;
using KKAPI.Maker;
using KKAPI.Maker.UI;
using TMPro;
using UniRx;
using UnityEngine;

namespace KKAPI
{
    public enum GameMode { Unknown, MainGame, Maker, Studio }
}

namespace KKAPI.Chara
{
    public static class CharacterApi
    {
        private static readonly List<(Type type, string id)> behaviours = new List<(Type, string)>();

        /// <summary>
        /// Only Maker or MainGame come out here. The real API also reports Studio when inside it.
        /// </summary>
        private static GameMode Mode => CustomBase.Instance ? GameMode.Maker : GameMode.MainGame;

        /// <summary>Every character made after this call gets a T, keyed to the given data id.</summary>
        public static void RegisterExtraBehaviour<T>(string extendedDataId) where T : CharaCustomFunctionController, new() =>
            behaviours.Add((typeof(T), extendedDataId));

        public static IEnumerable<CharaCustomFunctionController> GetBehaviours(ChaControl character) =>
            character.GetComponents<CharaCustomFunctionController>();

        internal static void CharacterCreated(ChaControl character)
        {
            foreach (var (type, id) in behaviours)
                ((CharaCustomFunctionController)character.gameObject.AddComponent(type)).ExtendedDataId = id;
            CardLoaded(character);
        }

        internal static void Raise(ChaControl character, Action<CharaCustomFunctionController> handler)
        {
            foreach (var controller in GetBehaviours(character))
                Engine.Catch(() => { handler(controller); return true; });
        }

        internal static void CardLoaded(ChaControl character) => Raise(character, c => c.OnReload(Mode));
        internal static void CardBeingSaved(ChaControl character) => Raise(character, c => c.OnCardBeingSaved(Mode));
    }

    public abstract class CharaCustomFunctionController : MonoBehaviour
    {
        public ChaControl ChaControl => GetComponent<ChaControl>();
        public string ExtendedDataId { get; internal set; }

        protected internal virtual void OnReload(GameMode currentGameMode) { }
        protected internal virtual void OnCardBeingSaved(GameMode currentGameMode) { }
        protected internal virtual void OnCoordinateBeingSaved(ChaFileCoordinate coordinate) { }
        protected internal virtual void OnCoordinateBeingLoaded(ChaFileCoordinate coordinate) { }

        public PluginData GetExtendedData() => Get(ChaControl.chaFile.ext);
        public void SetExtendedData(PluginData data) => Set(ChaControl.chaFile.ext, data);
        public PluginData GetCoordinateExtendedData(ChaFileCoordinate coordinate) => Get(coordinate.ext);
        public void SetCoordinateExtendedData(ChaFileCoordinate coordinate, PluginData data) => Set(coordinate.ext, data);

        private PluginData Get(Dictionary<string, PluginData> ext) => ext.TryGetValue(ExtendedDataId, out var data) ? data : null;

        private void Set(Dictionary<string, PluginData> ext, PluginData data)
        {
            if (data == null)
                ext.Remove(ExtendedDataId);
            else
                ext[ExtendedDataId] = data;
        }
    }
}

namespace KKAPI.Maker
{
    public static class MakerAPI
    {
        private static readonly List<BaseGuiEntry> controls = new List<BaseGuiEntry>();
        private static readonly List<Action> boundReads = new List<Action>();

        public static event EventHandler<RegisterSubCategoriesEvent> RegisterCustomSubCategories;
        public static event EventHandler MakerFinishedLoading;
        public static event EventHandler MakerExiting;

        public static bool InsideAndLoaded { get; private set; }

        /// <summary>The maker's controls, as the user sees them.</summary>
        public static IReadOnlyList<BaseGuiEntry> Controls => controls;

        public static ChaControl GetCharacterControl() => CustomBase.Instance ? CustomBase.Instance.chaCtrl : null;

        internal static void Add(BaseGuiEntry control) => controls.Add(control);
        internal static void AddBoundRead(Action read) => boundReads.Add(read);

        internal static void Enter()
        {
            RegisterCustomSubCategories?.Invoke(null, new RegisterSubCategoriesEvent());
            InsideAndLoaded = true;
            MakerFinishedLoading?.Invoke(null, EventArgs.Empty);
        }

        /// <summary>Bound controls read their values from the maker's character, as after a load.</summary>
        internal static void ReadBoundValues() => boundReads.ForEach(read => read());

        internal static void Exit()
        {
            MakerExiting?.Invoke(null, EventArgs.Empty);
            InsideAndLoaded = false;
            controls.ForEach(c => UnityEngine.Object.Destroy(c.ControlObject));
            controls.Clear();
            boundReads.Clear();
        }
    }

    public class RegisterSubCategoriesEvent : EventArgs
    {
        public T AddControl<T>(T control) where T : BaseGuiEntry
        {
            control.CreateControl();
            MakerAPI.Add(control);
            return control;
        }
    }

    public class MakerCategory
    {
        /// <summary>
        /// Both names are ignored here. The real MakerCategory keeps them as CategoryName and
        /// SubCategoryName.
        /// </summary>
        public MakerCategory(string categoryName, string subCategoryName) { }
    }

    public static class MakerConstants
    {
        public static MakerCategory GetBuiltInCategory(string category, string subCategory) => new MakerCategory(category, subCategory);
    }
}

namespace KKAPI.Maker.UI
{
    public abstract class BaseGuiEntry
    {
        protected BaseGuiEntry(MakerCategory category, BaseUnityPlugin owner)
        {
            Owner = owner ?? throw new ArgumentNullException(nameof(owner));
        }

        public BaseUnityPlugin Owner { get; }
        public GameObject ControlObject { get; private set; }
        public BehaviorSubject<bool> Visible { get; } = new BehaviorSubject<bool>(true);

        internal void CreateControl()
        {
            ControlObject = new GameObject(GetType().Name);
            Build(ControlObject);
            Visible.Subscribe(visible => ControlObject.SetActive(visible));
        }

        protected virtual void Build(GameObject control) { }

        protected static TextMeshProUGUI AddText(GameObject control, string text)
        {
            var child = new GameObject("Text");
            child.transform.SetParent(control.transform);
            var tmp = child.AddComponent<TextMeshProUGUI>();
            tmp.text = text;
            return tmp;
        }
    }

    public abstract class BaseEditableGuiEntry<TValue> : BaseGuiEntry
    {
        protected BaseEditableGuiEntry(MakerCategory category, TValue initialValue, BaseUnityPlugin owner) : base(category, owner)
        {
            Value = initialValue;
        }

        public TValue Value { get; private set; }

        internal event Action<TValue> ValueChanged;

        /// <summary>What a user's move does too: the value changes and the bound setter runs.</summary>
        public void SetValue(TValue value)
        {
            Value = value;
            OnValueSet(value);
            ValueChanged?.Invoke(value);
        }

        protected virtual void OnValueSet(TValue value) { }
    }

    public class MakerSlider : BaseEditableGuiEntry<float>
    {
        private TextMeshProUGUI valueText;

        public MakerSlider(MakerCategory category, string settingName, float minValue, float maxValue, float defaultValue, BaseUnityPlugin owner)
            : base(category, defaultValue, owner)
        {
            // minValue and maxValue are dropped here. The real MakerSlider keeps them as MinValue
            // and MaxValue, the slider's range.
            SettingName = settingName;
        }

        public string SettingName { get; }
        public Func<float, string> ValueToString { get; set; } = f => f.ToString("0.00");
        public Func<string, float> StringToValue { get; set; } = float.Parse;

        /// <summary>A label, then the value field.</summary>
        protected override void Build(GameObject control)
        {
            AddText(control, SettingName);
            valueText = AddText(control, ValueToString(Value));
        }

        protected override void OnValueSet(float value) => valueText.text = ValueToString(value);
    }

    public class MakerSeparator : BaseGuiEntry
    {
        public MakerSeparator(MakerCategory category, BaseUnityPlugin owner) : base(category, owner) { }
    }
}

namespace KKAPI.Utilities
{
    public static class ControlBindingExtensions
    {
        /// <summary>
        /// Changes of the control go to the maker character's controller; after the maker loads, or
        /// a card or outfit is loaded in it, the control reads its value from that controller.
        /// </summary>
        public static void BindToFunctionController<TController, TValue>(this BaseEditableGuiEntry<TValue> guiEntry,
            Func<TController, TValue> getValue, Action<TController, TValue> setValue) where TController : CharaCustomFunctionController
        {
            TController Controller() => MakerAPI.GetCharacterControl()?.GetComponent<TController>();
            guiEntry.ValueChanged += value =>
            {
                var controller = Controller();
                if (controller)
                    setValue(controller, value);
            };
            MakerAPI.AddBoundRead(() =>
            {
                var controller = Controller();
                if (controller)
                    guiEntry.SetValue(getValue(controller));
            });
        }
    }
}
