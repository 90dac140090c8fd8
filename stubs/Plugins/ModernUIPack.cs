// Stand-in for the Modern UI Pack asset: modal windows that show or hide, and a window manager that
// shows one panel of its own at a time.
using UnityEngine;

namespace Michsky.UI.ModernUIPack
{
    public class ModalWindowManager : MonoBehaviour
    {
        public void OpenWindow()
        {
            gameObject.SetActive(true);
        }

        public void CloseWindow()
        {
            gameObject.SetActive(false);
        }
    }

    public class WindowManager : MonoBehaviour
    {
        /// <summary>Shows the panel of that name under this object and hides its siblings.</summary>
        public void OpenPanel(string newPanel)
        {
            foreach (var child in GetComponentsInChildren<Transform>(true))
            {
                if (child.name == newPanel)
                {
                    foreach (Transform sibling in child.parent)
                    {
                        sibling.gameObject.SetActive(sibling == child);
                    }
                    return;
                }
            }
        }
    }
}
