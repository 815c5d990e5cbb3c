namespace PrineVia.CommonElement
{
    /// <summary>
    /// Pixel format of raw image data.
    /// </summary>
    public enum PxFormat
    {
        /// <summary>
        /// One byte a pixel.
        /// </summary>
        PXFMT_GRAY8
    }
}
