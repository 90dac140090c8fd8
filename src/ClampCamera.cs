/*
 * Keeps this object's position inside an axis-aligned box centred on Bounds, whose localScale
 * gives the box size. Example: Bounds at x = 0 with scale x = 10 limits x to the range -5 to 5.
 */
using UnityEngine;

namespace IxvoVo.Aquarium
{
    public class ClampCamera : MonoBehaviour
    {
        public Transform Bounds;
        // Start is called before the first frame update
        void Start()
        {
            
        }

        // Update is called once per frame
        void Update()
        {
            transform.position = new Vector3(
                Mathf.Clamp(transform.position.x, Bounds.position.x - Bounds.localScale.x/2, Bounds.position.x + Bounds.localScale.x/2), 
                Mathf.Clamp(transform.position.y, Bounds.position.y - Bounds.localScale.y/2, Bounds.position.y + Bounds.localScale.y/2), 
                Mathf.Clamp(transform.position.z, Bounds.position.z - Bounds.localScale.z/2, Bounds.position.z + Bounds.localScale.z/2));
        }
    }
}
