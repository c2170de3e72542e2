namespace GISApp
{
    using SQLite;

    /// <summary>
    /// Table of a map cache file (Cache/name.db3): one merged tile image per zoom, column and row
    /// (XYZ numbering).
    /// </summary>
    public class tiles
    {
        [Indexed(Name = "tile_index", Order = 1)]
        public int zoom_level { get; set; }
        [Indexed(Name = "tile_index", Order = 2)]
        public int tile_column { get; set; }
        [Indexed(Name = "tile_index", Order = 3)]
        public int tile_row { get; set; }
        public byte[] tile_data { get; set; }
    }
}
