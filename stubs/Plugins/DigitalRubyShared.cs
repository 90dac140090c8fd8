// Stand-in for the Fingers touch asset's 3D camera mover, used on mobile browsers; it does nothing here.
using UnityEngine;

namespace DigitalRubyShared
{
    public class FingersCameraMove3DComponentScript : MonoBehaviour
    {
    }
}
