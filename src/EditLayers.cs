namespace IxvoVo.Aquarium
{
    /// <summary>
    /// Grid layers: 0 the floor tile, 1 the decorations on the ground, 2 the NFTs, 3 the fish.
    /// </summary>
    public enum EditLayers
    {
        Ground = 1
    }
}
