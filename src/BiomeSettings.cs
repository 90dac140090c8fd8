/*
 * Holds the savable state of a biome: its decoration items, active audio tracks, biome kind and
 * active fish. It also holds a load-progress counter that is kept out of the JSON. InitItemsToLoad
 * sets the counter, each finished or dropped item calls DecreaseItemsToLoad, and
 * PercentageItemsDone reports progress.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;

namespace IxvoVo.Aquarium
{
    [Serializable]
    public class BiomeSettings
    {
        [SerializeField]
        public List<EditItem> EditItems { get; set; }
        [SerializeField]
        public List<string> ActiveAudioTracks = new List<string>();
        [SerializeField]
        public Biomes Biome { get; set; }
        [SerializeField]
        public List<fishassetcontents> ActiveFish { get; set; }
        private int itemsToLoad = 0;
        private int totalItemsToLoad = 0;

        [JsonIgnore]
        public int ItemsToLoad { get { return itemsToLoad; } }
        [JsonIgnore]
        public int TotalItemsToLoad { get { return totalItemsToLoad; } }
        [JsonIgnore]
        public int PercentageItemsDone { get { return totalItemsToLoad == 0 ? 100 : (int)Math.Round((float)(totalItemsToLoad - itemsToLoad) / totalItemsToLoad * 100f, 0); } }

        public BiomeSettings()
        {
            this.EditItems = new List<EditItem>();
            this.ActiveFish = new List<fishassetcontents>();
        }

        public void InitItemsToLoad()
        {
            // This must run before loading begins, because it counts every decoration and every
            // fish as pending.
            itemsToLoad = this.EditItems.Count + this.ActiveFish.Count;
            totalItemsToLoad = itemsToLoad;
        }

        public void DecreaseItemsToLoad()
        {
            itemsToLoad--;
        }
    }
}
