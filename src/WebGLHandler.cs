/*
 * Binds IsMobileBrowser to a browser-side function through Unity's "__Internal" import.
 */
using System.Runtime.InteropServices;
using UnityEngine;

namespace IxvoVo.Aquarium
{
    public class WebGLHandler : MonoBehaviour
    {
        [DllImport("__Internal", EntryPoint = "IsMobileBrowser")]
        public static extern bool IsMobileBrowser();
    }
}
