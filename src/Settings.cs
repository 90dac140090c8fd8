/*
 * Holds the per-player settings that are saved as JSON: a list of biome settings and the day-night
 * cycle. These default to an empty list and EveryMinute.
 */
using System.Collections.Generic;
using UnityEngine;

namespace IxvoVo.Aquarium
{
    [System.Serializable]
    public class Settings
    {
        [SerializeField]
        public List<BiomeSettings> BiomeSettings { get; set; }

        [SerializeField]
        public DayNightCycle DayNightCycle { get; set; }

        public Settings()
        {
            BiomeSettings = new List<BiomeSettings>();
            DayNightCycle = DayNightCycle.EveryMinute;
        }
    }   
}
