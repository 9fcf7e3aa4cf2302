// Stand-in for TextMeshPro's TMP_Text: a label whose text the game and the plug-in set.
namespace TMPro
{
    public class TMP_Text : UnityEngine.MonoBehaviour
    {
        public string text { get; set; } = "";
    }
}
