/*
 * Members take implicit values 0 to 4 in declaration order.
 */
namespace CALLANO.Data.UserCore
{
    public enum PhoneType
    {
        Mobile,
        Home,
        Office,
        HomeFax,
        OfficeFax
    }
}
