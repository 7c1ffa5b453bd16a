/*
 * none is 0, so it is the default value.
 */
namespace CALLANO.Data.UserCore
{
    public enum UserGender
    {
        none,
        male,
        female
    }
}
