using UnityEngine;

namespace IxvoVo.Aquarium
{
    public class SimpleCameraController : MonoBehaviour
    {
        /// <summary>
        /// Once set, the camera takes its position and rotation; then the object is destroyed and
        /// the field is cleared.
        /// </summary>
        public Transform TeleportTransform;

        void Update()
        {
            if (TeleportTransform != null)
            {
                transform.position = TeleportTransform.position;
                transform.rotation = TeleportTransform.rotation;
                Destroy(TeleportTransform.gameObject);
                TeleportTransform = null;
            }
        }
    }
}
