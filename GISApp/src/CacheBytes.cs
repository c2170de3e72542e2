namespace GISApp
{
    /// <summary>
    /// One downloaded tile image of a layer and the opacity it is drawn with (100 = opaque).
    /// </summary>
    public class CacheBytes
    {
        public byte[] bytes { get; set; }
        public int opacity { get; set; }
    }
}
