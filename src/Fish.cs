/*
 * Fish toggles this fish's asset in and out of the current biome's active list and adds or removes
 * its spawned instance to match. The match is by on-chain name, so two assets with the same name
 * count as one. LoadAsset loads a fish prefab through Addressables by name. It polls every 0.1 s
 * until the load is done, then passes the caller's index and the result to the callback.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Events;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.UI;

namespace IxvoVo.Aquarium
{
    public class Fish : MonoBehaviour
    {
        public Sprite Image;
        public fishassetcontents Asset;
        public string GroupPolicyId;

        public void ToggleActive()
        {
            var activeFishRemove = Global.Instance.CurrentBiomeSettings.ActiveFish.FirstOrDefault(f => f.onchain_metadata.name == Asset.onchain_metadata.name);
            if (activeFishRemove != null)
            {
                Global.Instance.CurrentBiomeSettings.ActiveFish.Remove(activeFishRemove);
                Global.Instance.Biome.Spawner.GetComponent<LowPolyUnderwaterPack.BoidSpawner>().RemoveSingleFish(activeFishRemove.onchain_metadata.name);
            }
            else
            {
                Global.Instance.CurrentBiomeSettings.ActiveFish.Add(Asset);
                Global.Instance.Biome.Spawner.GetComponent<LowPolyUnderwaterPack.BoidSpawner>().AddSingleFish(this.gameObject);
            }
        }

        public static string GetFullFishName(string fishName)
        {
            // Builds the Addressables key, so "Clownfish" maps to
            // "Assets/Ixvovo/Prefabs/Clownfish.prefab".
            return "Assets/Ixvovo/Prefabs/" + fishName + ".prefab";
        }

        public static IEnumerator LoadAsset(string name, int index, Action<int, GameObject> callback)
        {
            AsyncOperationHandle<GameObject> loading = Addressables.LoadAssetAsync<GameObject>(GetFullFishName(name));
            while (!loading.IsDone)
            {
                yield return new WaitForSeconds(0.1f);
            }
            // The callback receives loading.Result after IsDone, whether or not the load
            // succeeded.
            callback(index, loading.Result);
        }
    }
}
