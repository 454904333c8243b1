/*
 * Validates a license key for this device through the control plane, adding the stored device id.
 */
using System.Threading.Tasks;

namespace QuateNo.Pw.Services
{
    public sealed record LicenseCheck(bool Valid, LicenseTier Tier, string Headline, string Detail);

    public sealed class LicenseService
    {
        private readonly ControlPlaneService _controlPlane;
        private readonly DeviceIdentityService _device;
        public string Status => "FREE ACCESS READY";

        public LicenseService(ControlPlaneService controlPlane, DeviceIdentityService device)
        {
            _controlPlane = controlPlane;
            _device = device;
        }

        /// <summary>
        /// A null key becomes empty, which the control plane answers with the enter-license prompt
        /// without a request.
        /// </summary>
        public Task<LicenseCheck> ValidateAsync(string rawKey)
            => _controlPlane.ValidateLicenseAsync(rawKey ?? string.Empty, _device.DeviceId);
    }
}
