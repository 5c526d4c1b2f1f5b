// Stand-in for the Plugin.Fingerprint entry point: the current device's sensor, by default a device without one.
using System.Collections.Generic;
using System.Threading.Tasks;
using Plugin.Fingerprint.Abstractions;

namespace Plugin.Fingerprint
{
    public static class CrossFingerprint
    {
        public static IFingerprint Current { get; set; } = new StandInFingerprint(AuthenticationType.None, false);
    }

    /// <summary>
    /// A device whose sensor is of the given type (None: no sensor) and that accepts or refuses the user.
    /// </summary>
    public class StandInFingerprint : IFingerprint
    {
        private readonly AuthenticationType _sensor;
        private readonly bool _accepts;

        public StandInFingerprint(AuthenticationType sensor, bool accepts)
        {
            _sensor = sensor;
            _accepts = accepts;
        }

        public List<AuthenticationRequestConfiguration> Prompts { get; } = new List<AuthenticationRequestConfiguration>();

        public Task<bool> IsAvailableAsync(bool allowAlternativeAuthentication = false)
        {
            return Task.FromResult(_sensor != AuthenticationType.None);
        }

        public Task<AuthenticationType> GetAuthenticationTypeAsync()
        {
            return Task.FromResult(_sensor);
        }

        public async Task<FingerprintAuthenticationResult> AuthenticateAsync(AuthenticationRequestConfiguration authRequestConfig)
        {
            if (_sensor != AuthenticationType.None)
                Prompts.Add(authRequestConfig);
            // The prompt waits for the user's touch, so the answer never comes back before the caller goes on.
            await Task.Yield();
            return new FingerprintAuthenticationResult { Authenticated = _sensor != AuthenticationType.None && _accepts };
        }
    }
}
