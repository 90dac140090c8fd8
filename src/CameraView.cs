namespace IxvoVo.Aquarium
{
    /// <summary>
    /// In the order Global.CycleCameraView steps through, from Top back to Front.
    /// </summary>
    public enum CameraView
    {
        Front,
        Left,
        Back,
        Right,
        Top
    }
}
