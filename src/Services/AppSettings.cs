/*
 * Carries the id of the last chosen gateway, which SettingsService stores as JSON.
 */
namespace QuateNo.Pw.Services
{
    public sealed class AppSettings
    {
        public string? LastGatewayId { get; set; }
    }
}
