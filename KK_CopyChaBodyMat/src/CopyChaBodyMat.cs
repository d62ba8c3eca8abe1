/*
 * A BepInEx plugin holds an on/off setting, and a component placed under a character watches the
 * main texture on its first target renderer. Whenever that texture changes and the setting is on,
 * the component copies the character's body material onto every target renderer. Each copy gets a
 * name prefix so the next copy can destroy it, may get a custom render queue, and has two alpha
 * values zeroed. Afterwards the character's body base material is applied again.
 */
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using UniRx;


namespace KK_CopyChaBodyMat
{
    [BepInPlugin(GUID, PluginName, PluginVersion)]
    public class CopyChaBodyMat : BaseUnityPlugin
    {
        internal static ConfigEntry<bool> Enabled { get; private set; }

        public const string GUID = "exampledev.kk.CopyChaBodyMat";
        public const string PluginName = "Copy Character BodyMaterial";
        public const string PluginVersion = "1.0.0";

        private void Start()
        {
            //Init BepIn 
            Enabled = Config.Bind("", "有効", true, "");
        }


    }

    public class ChaCopyBodyMaterial : MonoBehaviour
    {

        [SerializeField, Tooltip("体マテリアルのコピー先")]
        private Renderer[] rendTarget;
        /// <summary>
        /// Only values from 0 to 5000 are applied: for example 3000 is used, while -1 or 6000 keeps
        /// the queue of the body material.
        /// </summary>
        [SerializeField, Tooltip("RenderQueueの変更、[-1]で体マテリアルと同じ")]
        private int customRenderQueue = -1;

        public Renderer[] RendTarget => this.rendTarget;

        private ChaControl chaControl;

        void Start()
        {
            chaControl = GetComponentInParent<ChaControl>();

            if (RendTarget != null
            && RendTarget.Length > 0)
            {
                // Only the first renderer is watched, but a change copies to every target.
                RendTarget[0].ObserveEveryValueChanged(x => x.material.mainTexture)
                        .Subscribe(x =>
                        {
                            if (!CopyChaBodyMat.Enabled.Value)
                                return;
                            // The lookup is tried again here because Start may have found no
                            // ChaControl parent.
                            chaControl = chaControl ?? this.GetComponentInParent<ChaControl>();
                            if (chaControl == null)
                                return;

                            CopyMaterial();
                        });
            }
        }

        private void CopyMaterial()
        {
            if (RendTarget != null
            && RendTarget.Length > 0)
            {
                for (int i = 0; i < RendTarget.Length; i++)
                {
                    if (RendTarget[i] != null)
                    {
                        // The copy made on an earlier change is this item's own: destroy it, or
                        // every change would leave one more material behind.
                        if (RendTarget[i].sharedMaterial != null && RendTarget[i].sharedMaterial.name.StartsWith("DoNotEdit_"))
                            Destroy(RendTarget[i].sharedMaterial);
                        RendTarget[i].material = chaControl.customMatBody;
                        if (0 <= customRenderQueue && customRenderQueue <= 5000)
                        {
                            // Reading material gives the renderer its own instance in Unity, so
                            // these edits leave chaControl.customMatBody unchanged.
                            RendTarget[i].material.renderQueue = customRenderQueue;
                        }
                        rendTarget[i].material.SetFloat(ChaShader._alpha_a, 0);
                        rendTarget[i].material.SetFloat(ChaShader._alpha_b, 0);
                        RendTarget[i].material.name = $"DoNotEdit_{RendTarget[i].material.name}";
                    }
                }

                // This runs once after the loop, even when every target is null.
                chaControl.SetBodyBaseMaterial();
            }
        }
    }
}
