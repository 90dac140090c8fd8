// Stand-in for the Low Poly Underwater Pack's fish spawner: fish are placed in the water under the
// spawner, not steered.
using UnityEngine;

namespace LowPolyUnderwaterPack
{
    public class BoidSpawner : MonoBehaviour
    {
        public GameObject[] fishPrefabs = new GameObject[0];
        public float spawnRadius = 5;

        public void SpawnFish()
        {
            foreach (var prefab in fishPrefabs)
            {
                if (prefab != null)
                {
                    AddSingleFish(prefab);
                }
            }
        }

        public void AddSingleFish(GameObject fish)
        {
            var copy = Instantiate(fish, transform);
            int count = transform.childCount;
            copy.transform.localPosition = new Vector3(spawnRadius * Mathf.Clamp(count % 5 - 2, -2, 2) / 2, count % 3, spawnRadius * (count % 2));
            copy.SetActive(true);
        }

        /// <summary>Removes one swimming fish of that name, its "(Clone)" suffix aside.</summary>
        public void RemoveSingleFish(string fishName)
        {
            foreach (Transform fish in transform)
            {
                if (fish.name.Replace("(Clone)", "") == fishName && fish.gameObject.activeSelf)
                {
                    fish.gameObject.SetActive(false);
                    Destroy(fish.gameObject);
                    return;
                }
            }
        }
    }
}
