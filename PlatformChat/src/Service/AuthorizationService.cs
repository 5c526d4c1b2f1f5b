/*
 * Logs a user in, or switches tenant, against the chat service, and keeps the returned token and
 * its decoded UserInfo on this instance. Both requests return a LoginResponse that goes to
 * ProcessResponse. ProcessResponse stores Token and UserInfo and maps the token's status claim to
 * one of the status strings below. A failed request, whether an exception or a non-success HTTP
 * code, comes back as StatusError instead of being thrown. Other services read the token through
 * App.AuthService.Token to build their bearer headers.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using PlatformChat.Models.Authorization;
using PlatformChat.Environments;

namespace PlatformChat.Service
{
    public class AuthorizationService: BaseService
    {
        private readonly string AuthBaseUrl = EnvironmentConfig.ChatServiceBaseUrl;
        /// <summary>
        /// Written into every login body, replacing any ApplicationId the caller set on the form.
        /// </summary>
        private const int ApplicationId = 2; // all are consumers of this service are chat

        #region login
        public UserInfo UserInfo { get; private set; }
        public string Token { get; private set; }
        
        // login status
        public const string StatusSuccess = "SUCCESS";
        public const string StatusDisabled = "DISABLED";
        public const string StatusEnabled = "ENABLED";
        public const string StatusLocked = "LOCKED";
        public const string StatusTemporary = "TEMPORARY";
        public const string StatusExpired = "EXPIRED";
        public const string StatusError = "ERROR";

        /// <summary>
        /// Returns one of the status constants. ProcessResponse never returns StatusEnabled or
        /// StatusTemporary, so accounts with those statuses end as StatusSuccess.
        /// </summary>
        public async Task<string> Login(Login loginForm)
        {
            Uri url = new Uri(AuthBaseUrl + "/login");

            // set application id on login request body
            loginForm.ApplicationId = ApplicationId;

            var requestContent = new StringContent(JsonConvert.SerializeObject(loginForm), Encoding.UTF8, "application/json");
            try
            {
                // send post request
                var response = await PlatformHttpClient.PostAsync(url, requestContent);
                if (response.IsSuccessStatusCode)
                {
                    var content = await response.Content.ReadAsStringAsync();
                    var loginResponse = JsonConvert.DeserializeObject<LoginResponse>(content);
                    return ProcessResponse(loginResponse);
                }

                // A non-success status code leaves Token and UserInfo from an earlier login
                // unchanged.
                return StatusError;
            }
            catch (Exception ex)
            {
                Console.WriteLine(@"\tERROR {0}", ex.Message);

                return StatusError;
            }
        }
        #endregion Login

        #region switch tenant
        public async Task<string> SwitchTenant(long tenantId)
        {
            Uri url = new Uri(AuthBaseUrl + String.Format("/api/authorization-service/auth/switchTenant/{0}", tenantId));

            try
            {
                // Authenticates with the current token held by App.AuthService. On success, the
                // token from the response replaces this instance's Token and UserInfo.
                PlatformHttpClient.DefaultRequestHeaders.Authorization =
                    new AuthenticationHeaderValue("Bearer", App.AuthService.Token);

                // send get request
                var response = await PlatformHttpClient.GetAsync(url);
                if (response.IsSuccessStatusCode)
                {
                    var content = await response.Content.ReadAsStringAsync();
                    var loginResponse = JsonConvert.DeserializeObject<LoginResponse>(content);
                    return ProcessResponse(loginResponse);
                }

                return StatusError;
            }
            catch (Exception ex)
            {
                Console.WriteLine(@"\tERROR {0}", ex.Message);

                return StatusError;
            }
        }
        #endregion

        /// <summary>
        /// Token is stored before it is decoded. When decoding fails, Token therefore still holds
        /// the new value while UserInfo is null. A null response throws here, and the caller's
        /// catch turns that into StatusError.
        /// </summary>
        private string ProcessResponse(LoginResponse response)
        {
            // parse information from login token response
            Token = response.Token;
            UserInfo = AuthHelper.DecodeToken(Token);
            if (UserInfo == null)
            {
                return StatusError;
            }

            if (UserInfo.Status == StatusDisabled)
            {
                return StatusDisabled;
            }

            if (UserInfo.Status == StatusLocked)
            {
                return StatusLocked;
            }

            if (UserInfo.Status == StatusExpired)
            {
                return StatusExpired;
            }

            return StatusSuccess;
        }
    }
}
