// Stand-in for the HighlightPlus asset: highlight settings and a selected state per object.
// Nothing is drawn.
using UnityEngine;

namespace HighlightPlus
{
    public enum SeeThroughMode
    {
        WhenHighlighted,
        AlwaysWhenOccluded,
        Never
    }

    public class HighlightEffect : MonoBehaviour
    {
        public float outlineWidth = 1;
        public SeeThroughMode seeThrough = SeeThroughMode.Never;
    }

    public class HighlightTrigger : MonoBehaviour
    {
        public bool selected;

        /// <summary>Whether the pointer is free to act on the object; there is no UI hit-testing here.</summary>
        public bool CanInteract()
        {
            return true;
        }

        public void ToggleSelection()
        {
            selected = !selected;
        }
    }

    public static class HighlightManager
    {
        public static void DeselectAll()
        {
            foreach (var trigger in Object.FindObjectsOfType<HighlightTrigger>())
            {
                trigger.selected = false;
            }
        }
    }
}
