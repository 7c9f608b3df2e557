using System.Collections.Generic;

namespace RentaBex.CrossPromo.Plugin.Domain
{
    /// <summary>
    /// A game of the cross-promo catalogue: its name and blurb, its shop links (physical and digital editions),
    /// the size of its tile in the more-games grid and the awards it has won.
    /// </summary>
    public class Product
    {
        public string name;
        public string description;
        public string shop_physical_url;
        public string shop_digital_url;
        public Tile tile = new Tile();
        public List<Award> awards = new List<Award>();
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
