/*
 * Defines three owner categories with explicit values zero to two.
 */
namespace CALLANO.Data.ImmovableCore
{
    public enum OwnerCategorys
    {
        Committee = 0,
        Apartment = 1,
        Independence = 2
    }
}
