/*
 * Declares four comparison operators, named von_bis, groesser, kleiner and gleich.
 */
namespace GISApp
{
    public enum Operator { von_bis, groesser, kleiner, gleich }
}
