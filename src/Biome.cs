/*
 * Builds the current biome's fish list in the BoidSpawner's prefab array, then spawns the fish
 * once every asynchronous load has finished. AssignFish takes one of three paths: persisted fish
 * the account still holds, five fixed guest fish when there is no username, or an empty array.
 * Each fish raises AddingFish and is created either at once from a prefab already in
 * Global.Instance.Editing.Fishes, or later from a Fish.LoadAsset coroutine callback. CreateFish
 * puts an inactive copy into the next array slot and lowers the counter. SpawnFishWhenDone polls
 * that counter. Start must run first, because it fills BoidSpawner from Spawner.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using LowPolyUnderwaterPack;
using UnityEngine;

namespace IxvoVo.Aquarium
{
    public class Biome : MonoBehaviour
    {
        /// <summary>
        /// Number of fish requested but not yet placed by CreateFish; SpawnFishWhenDone waits for
        /// it to reach zero.
        /// </summary>
        private int AddingFish = 0;
        /// <summary>
        /// Next free slot in BoidSpawner.fishPrefabs. CreateFish fills the slots in completion
        /// order, not list order.
        /// </summary>
        private int BoidSpawnerFishCount = 0;
        public GameObject Spawner;
        public BoidSpawner BoidSpawner;

        public List<Grid> Grids;
        /// <summary>
        /// Caustic materials that Decoration.SetCaustics registers, each one at most once.
        /// </summary>
        public List<Material> Caustics { get; set; } = new List<Material>();
        public GameObject LightingObject;
        public Light Light;
        public Light NightLight;
        public Material SunShaftsMaterial;
        public Material SphereMaterial;
        public Color FogColor;

        void Start()
        {
            BoidSpawner = this.Spawner.GetComponent<BoidSpawner>();
        }

        public void AssignFish()
        {
            /////////////////////////////////////////////////////////////////////////////
            // Add persisted Fish from the Active Biome 
            /////////////////////////////////////////////////////////////////////////////
            if (Global.Instance.CurrentBiomeSettings != null && Global.Instance.CurrentBiomeSettings.ActiveFish.Count > 0)
            {
                int Difference = 0;
                // The array is sized for every persisted entry before ownership is checked, and it
                // is shrunk after the loop.
                BoidSpawner.fishPrefabs = new GameObject[Global.Instance.CurrentBiomeSettings.ActiveFish.Count];

                for (int i = 0; i < Global.Instance.CurrentBiomeSettings.ActiveFish.Count; i++)
                {
                    //
                    // Check the assets reside in the players wallet
                    if((Global.Instance.Account.wallets.Exists(w => w.fishassets.Exists(fa => fa.asset_name == Global.Instance.CurrentBiomeSettings.ActiveFish[i].asset_name)))
                    ||
                    // Or handle Mosnters as a special case
                    ((Global.Instance.CurrentBiomeSettings.ActiveFish[i].policy_id == "c4ba3b82dd65f14419793e360795bfafa0a02aa1fd509baa2085ce68")
                    &&(Global.Instance.Account.wallets.Exists(w => w.externalassets.Exists(fa => fa.policy_id == "c4ba3b82dd65f14419793e360795bfafa0a02aa1fd509baa2085ce68")))))
                    {
                        // The fish is counted before any asynchronous load starts, so
                        // SpawnFishWhenDone cannot see zero while loads are still pending.
                        AddingFish += 1;

                        // Check if fish already exists in Edit Scene
                        Fish filteredFish = Global.Instance.Editing.Fishes.Where(f=>f.name == Global.Instance.CurrentBiomeSettings.ActiveFish[i].fishname).FirstOrDefault();
                        if (filteredFish == null)
                        {
                            // The callback receives i as its index, which CreateFish uses to look
                            // up the entry's metadata. Entries that are kept keep their index,
                            // because removals only shift entries after them.
                            StartCoroutine(Fish.LoadAsset(Global.Instance.CurrentBiomeSettings.ActiveFish[i].fishname, i, (int index, GameObject sourceFish) =>
                            {                          
                                Fish fishToAdd = sourceFish.GetComponent<Fish>();
                                // The same prefab can arrive from more than one load, so it is
                                // added to the shared list only once.
                                if(!Global.Instance.Editing.Fishes.Exists(f=>f.name == fishToAdd.name))
                                {
                                    Global.Instance.Editing.Fishes.Add(fishToAdd);
                                }               
                                CreateFish(sourceFish.GetComponent<Fish>(), index);
                            }));
                        } 
                        else 
                        {
                            CreateFish(filteredFish, i);
                        }
                    }
                    else 
                    {
                        // An entry whose asset is not held is dropped. The load-progress count is
                        // lowered, since this entry will never load. i is stepped back so the
                        // entry that shifts into slot i is checked next.
                        Global.Instance.CurrentBiomeSettings.ActiveFish.RemoveAt(i);
                        Global.Instance.CurrentBiomeSettings.DecreaseItemsToLoad();
                        i--;
                        Difference++;
                    }
                }

                // Shrink the actual array to the right size if needed
                if (Difference > 0) 
                {
                    // Example: with 6 persisted fish and 2 not held, the array of 6 becomes 4,
                    // matching the 4 CreateFish calls.
                    Array.Resize(ref BoidSpawner.fishPrefabs, BoidSpawner.fishPrefabs.Length - Difference);
                }
            } 
            // If Player doesnt have a username then give them 5 dummy Fish to play with. 
            // They cant save the scene or modify it in any way though but can still get a basic experience
            else if(String.IsNullOrWhiteSpace(Global.Instance.Account.username))
            {
                BoidSpawner.fishPrefabs = new GameObject[5];

                List<string> dummyFishes = new List<string>();
                dummyFishes.Add("Jawbreaker - Common");
                dummyFishes.Add("Hawkfin - Common");
                dummyFishes.Add("Discus - Common");
                dummyFishes.Add("Puffanha - Common");
                dummyFishes.Add("Sawback - Common");

                foreach (string fish in dummyFishes)
                {
                    AddingFish += 1;
                    // Guest fish pass index -1, so CreateFish keeps the prefab's own name and
                    // leaves the load-progress count alone.
                    StartCoroutine(Fish.LoadAsset(fish, -1, (int index, GameObject sourceFish) =>
                    {
                        Fish fishToAdd = sourceFish.GetComponent<Fish>();
                        if(!Global.Instance.Editing.Fishes.Exists(f=>f.name == fishToAdd.name))
                        {
                            Global.Instance.Editing.Fishes.Add(fishToAdd);
                        }               
                        CreateFish(sourceFish.GetComponent<Fish>(), index);
                    }));
                }
            } 
            // If the user has an account then they ARE allowed to have NO FISH!
            // Maybe they have removed them all for some unknown reason
            else 
            {
                BoidSpawner.fishPrefabs = new GameObject[0];
            }

            // This is started on all three paths. With nothing pending, the first check finds
            // AddingFish at zero and spawning goes ahead.
            StartCoroutine(SpawnFishWhenDone());
        }

        IEnumerator SpawnFishWhenDone()
        {
            while(AddingFish > 0)
            {
                // Fish loads finish in coroutines, so the counter is polled every tenth of a
                // second rather than awaited.
                yield return new WaitForSeconds(0.1f);
            }
            BoidSpawner.SpawnFish();
        }

        public void CreateFish(Fish sourceFish, int index)
        {    
            // Create a deep copy
            Fish newFish = GameObject.Instantiate(sourceFish);

            // The copy is deactivated so it is neither shown nor updated in the scene while it
            // sits in the prefab array.
            newFish.gameObject.SetActive(false);

            if (index >= 0)
            {
                // Persisted fish take their display name from the entry's onchain_metadata.
                newFish.name = Global.Instance.CurrentBiomeSettings.ActiveFish[index].onchain_metadata.name;
            }

            BoidSpawner.fishPrefabs[BoidSpawnerFishCount] = newFish.gameObject;
            BoidSpawnerFishCount++;


            AddingFish -= 1;
            if (index >= 0)
            {
                // Guest fish were never counted by InitItemsToLoad.
                Global.Instance.CurrentBiomeSettings.DecreaseItemsToLoad();
            }
        }

        public void RemoveFish(string name)
        {
            // The spawner component is looked up again from Spawner here instead of using the
            // BoidSpawner field.
            BoidSpawner BoidSpawner = Spawner.GetComponent<BoidSpawner>();
            BoidSpawner.RemoveSingleFish(name);
        }
    }
}
