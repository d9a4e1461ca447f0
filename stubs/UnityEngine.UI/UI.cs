// Stand-in for the Unity engine's UI assembly (not the engine itself): only what the add-on calls.
// Nothing is drawn, so no dialog holds a ScrollRect.
namespace UnityEngine.UI
{
    public class ScrollRect : MonoBehaviour
    {
        public float verticalNormalizedPosition { get; set; } = 1f;
    }

    public class ContentSizeFitter : MonoBehaviour
    {
        public enum FitMode
        {
            Unconstrained,
            MinSize,
            PreferredSize,
        }
    }
}
