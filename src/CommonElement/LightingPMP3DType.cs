namespace PrineVia.CommonElement
{
    /// <summary>
    /// Lighting of the PMP 3D projection; the name is also the file name of a saved calibration.
    /// </summary>
    public enum LightingPMP3DType
    {
        X,
        Y,
        RED
    }
}
