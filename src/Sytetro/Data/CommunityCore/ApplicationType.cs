/*
 * A [Flags] set of feature switches in which every member besides None is a distinct power of two,
 * so a value combines switches with bitwise OR, for example Monitor | Finance = 5, and each switch
 * is tested on its own with HasFlag; None (0) means no switch is set.
 */
using System;

namespace Sytetro.Data.CommunityCore
{
    [Flags]
    public enum ApplicationType : int
    {
        None = 0,
        Monitor = 1,
        DoorSecurity = 2,
        Finance = 4,
        LocalDB = 8,
        NoGas = 16,
        NoPublicFacility = 32,
        Token = 64,
        DelayPay = 128,
        FoodService = 256,
        Unofficial = 512,
        NoTodoService = 1024,
        Prepaid = 2048,
        NoPlusPublicFacilityReservation = 4096,
        Developer = 8192,
        GuestReservation = 16384,
        OnlyMonitor = 32768,
        NoPlusCancelPublicFacilityReservation = 65536,
        NoGuest = 131072,
        DelayToken = 262144,
        PunchCard = 524288,
        AllowMemberDownload = 1048576,
        UseHomeGo = 2097152,
        UseOGSystem = 4194304,
        UseLifeService = 8388608,
        UsePatrol = 16777216,
        PublicFacilityCashlimitPrepaid = 33554432,
        NoGuestCard = 67108864,
    }
}
