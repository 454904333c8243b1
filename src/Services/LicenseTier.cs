using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Win32;

namespace QuateNo.Pw.Services;

/// <summary>
/// Values rise from None to Annual, so numeric comparisons follow this order.
/// </summary>
public enum LicenseTier
{
    None = 0,
    Trial = 1,
    Monthly = 2,
    Lifetime = 3,
    Dev = 4,
    AnonymousPremium = 5,
    Semiannual = 6,
    Annual = 7,
}
