namespace IxvoVo.Aquarium
{
    /// <summary>
    /// DeepSea is the default value, so Global.CurrentBiome starts on it.
    /// </summary>
    public enum Biomes
    {
        DeepSea
    }
}
