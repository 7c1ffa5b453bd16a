/*
 * Flag values, each a separate power of two, so several can be combined and tested bitwise; Normal
 * (0) means no flag is set.
 */
namespace CALLANO.Data.UserCore
{
    using System;

    [Flags]
    public enum ExtensionState
    {
        Normal = 0,
        DoesNotProvide = 1,
        NotResident = 2,
        Setter = 4,
        Admin = 8,
        Copartner = 16,
        Other = 32,
        ActiveOther = 64,
        EMailIdentification = 128,
        SellingAgents = 256,
        NotifyReceiver = 512,
        PubliclyVisible = 1024,
        QRCodeOpen = 2048,
        EmailVerifying = 4096,
        CompanionOnlyPatrol = 8192,
    }
}
