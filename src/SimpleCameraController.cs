using UnityEngine;

namespace IxvoVo.Aquarium
{
    public class SimpleCameraController : MonoBehaviour
    {
        /// <summary>
        /// Once set, the camera takes its position and rotation and the field is cleared.
        /// </summary>
        public Transform TeleportTransform;

        void Update()
        {
            if (TeleportTransform != null)
            {
                transform.position = TeleportTransform.position;
                transform.rotation = TeleportTransform.rotation;
                TeleportTransform = null;
            }
        }
    }
}
