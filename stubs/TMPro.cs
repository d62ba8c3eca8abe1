// Stand-in for TextMeshPro: a UI text component holding its text. Not TextMeshPro itself.
using UnityEngine;

namespace TMPro
{
    public class TextMeshProUGUI : MonoBehaviour
    {
        public string text { get; set; }
    }
}
