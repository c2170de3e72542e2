// Stand-in for Xamarin.Forms.Maps: the geocoder answers from a small table of places instead of an online service.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Xamarin.Forms.Maps
{
    public class Geocoder
    {
        static readonly Dictionary<string, Position> orte = new Dictionary<string, Position>
        {
            { "Freiburg im Breisgau", new Position(47.9990, 7.8421) },
            { "Freudenstadt", new Position(48.4633, 8.4111) },
            { "Rottenburg am Neckar", new Position(48.4775, 8.9344) },
            { "Eberswalde", new Position(52.8336, 13.8197) },
            { "Tharandt", new Position(50.9857, 13.5806) },
            { "Göttingen", new Position(51.5413, 9.9158) },
            { "Freising", new Position(48.4029, 11.7489) },
            { "Arnsberg", new Position(51.3967, 8.0644) }
        };

        // Every place whose name contains the text (case ignored); an unknown name gives an empty list.
        public Task<IEnumerable<Position>> GetPositionsForAddressAsync(string address)
        {
            IEnumerable<Position> treffer = orte.Where(o => o.Key.IndexOf(address.Trim(), StringComparison.OrdinalIgnoreCase) >= 0).Select(o => o.Value).ToList();
            return Task.FromResult(treffer);
        }
    }
}
