// Stands in for the cross-promo plug-in's product feed (the publisher's online catalogue of its other games):
// this catalogue holds no products, so the more-games popup opens on an empty grid.
using System;
using System.Collections.Generic;
using RentaBex.CrossPromo.Plugin.Domain;

namespace RentaBex.CrossPromo.Plugin.Network
{
    public static class ProductFeed
    {
        private static readonly List<Product> catalogue = new List<Product>();

        /// <summary>Hands a copy of the catalogue to the callback.</summary>
        public static void GetProducts(Action<List<Product>> onReceived)
        {
            onReceived(new List<Product>(catalogue));
        }
    }
}
