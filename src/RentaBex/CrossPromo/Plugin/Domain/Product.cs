namespace RentaBex.CrossPromo.Plugin.Domain
{
    /// <summary>
    /// A game of the cross-promo catalogue: its name, its shop links (physical and digital editions) and the
    /// size of its tile in the more-games grid.
    /// </summary>
    public class Product
    {
        public string name;
        public string shop_physical_url;
        public string shop_digital_url;
        public Tile tile = new Tile();
    }

    /// <summary>Size of a product's tile in grid cells.</summary>
    public class Tile
    {
        public int width = 1;
        public int height = 1;
    }

    /// <summary>An award a product has won, shown as an icon on its details page.</summary>
    public class Award
    {
        public string name;
    }
}
