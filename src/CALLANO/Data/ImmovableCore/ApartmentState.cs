/*
 * Defines the numbered states an apartment record can take, starting from None.
 */
namespace CALLANO.Data.ImmovableCore
{
    public enum ApartmentState
    {
        None = 0,
        Personal = 1,
        Rental = 2,
        Vacancy = 3,
        Contractor = 4,
        Foreclosed = 5,
        Decorating = 6,
        Landlord = 7,
        Center = 8
    }
}
