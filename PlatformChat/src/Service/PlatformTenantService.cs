/*
 * Loads one tenant record by id from the tenant service, authenticated with the bearer token from
 * App.AuthService. It derives directly from BaseService, so it keeps no login state of its own and
 * depends on App.AuthService having a token first.
 */
using PlatformChat.Models.Tenant;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Newtonsoft.Json;
using PlatformChat.Environments;

namespace PlatformChat.Service
{
    public class PlatformTenantService : BaseService
    {
        private readonly string _chatTenantServiceBaseUrl = EnvironmentConfig.ChatTenantServiceBaseUrl;

        #region get
        public async Task<PlatformTenant> GetTenant(long tenantId)
        {
            // build request url
            Uri url = new Uri(_chatTenantServiceBaseUrl + $"/{tenantId}");

            try
            {
                PlatformHttpClient.DefaultRequestHeaders.Authorization =
                    new AuthenticationHeaderValue("Bearer", App.AuthService.Token);

                // send request
                var response = await PlatformHttpClient.GetAsync(url);

                // A non-success status is logged as its status code and returns null. An exception
                // is logged by its message and also returns null.
                if (response.IsSuccessStatusCode)
                {
                    var jsonResponse = await response.Content.ReadAsStringAsync();
                    var tenant = JsonConvert.DeserializeObject<PlatformTenant>(jsonResponse);
                    return tenant;
                }
                else
                {
                    Console.WriteLine(response.StatusCode);
                    return null;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"\\tERROR {ex.Message}");
                return null;
            }
        }
        #endregion get
    }
}
