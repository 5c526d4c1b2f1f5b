/*
 * Posts metric, log and config records to the collector API as JSON arrays, with a bearer token.
 * All calls share two static fields, the default token and the base URL, which the static
 * constructor sets and SetAuthentication and SetEnvironment replace; both are read at each call,
 * so a change affects only later posts. Single-item overloads wrap the item in a one-element list,
 * and token-less overloads pass the stored token, so each record kind ends in one list-plus-token
 * method per sync/async pair. That method checks the token, builds the body with AddToBody, sends
 * through a new RestClient and throws on any reply but 200 OK.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Rallero.SDK.DCS2.Core.Models;
using Rallero.SDK.DCS2.Core.Utils;
using RestSharp;

namespace Rallero.SDK.DCS2.Core
{
    public static class RalleroSDKClient
    {
        /// <summary>
        /// Used by every overload without a token parameter, and read when the call runs rather
        /// than captured earlier.
        /// </summary>
        private static string _token;
        /// <summary>
        /// Base URL for every request; when the environment variable is set it takes precedence
        /// over both the default and SetEnvironment.
        /// </summary>
        private static string _env;

        /// <summary>
        /// Defaults to PROD; if the RalleroSDKToken app setting is absent or the config file can't
        /// be read, _token stays null and calls without an explicit token throw.
        /// </summary>
        static RalleroSDKClient()
        {
            _env = Environment.GetEnvironmentVariable("RALLERO_SDK_URL") ?? EnumExtensions.GetDescription(APIEnvironment.PROD);
            try
            {
                var sdkToken = ConfigurationManager.AppSettings["RalleroSDKToken"];
                // A missing key yields null, which leaves _token unset instead of overwriting it.
                if (sdkToken != null)
                {
                    _token = sdkToken;
                }
            }
            catch (ConfigurationErrorsException)
            {

            }
        }

        /// <summary>
        /// Replaces the stored token for later token-less calls; a null or whitespace value is
        /// accepted here and rejected only when a post runs.
        /// </summary>
        public static void SetAuthentication(string token)
        {
            _token = token;
        }

        /// <summary>
        /// Stores the RALLERO_SDK_URL setting when set, else the Description URL of the enum member,
        /// not the enum itself; each call builds a new RestClient from it.
        /// </summary>
        public static void SetEnvironment(APIEnvironment apiEnvironment)
        {
            _env = Environment.GetEnvironmentVariable("RALLERO_SDK_URL") ?? apiEnvironment.GetDescription();
        }

        

        #region Post Metric Data
        //Omit token local
        public static void PostMetricData(DCSMetric metric, string source)
        {
            // Passes _token as it stands now, so a token set after startup is used.
            PostMetricData(metric, source, _token);
        }

        public static void PostMetricData(List<DCSMetric> metrics, string source)
        {
            PostMetricData(metrics, source, _token);
        }

        //Included token local
        public static void PostMetricData(DCSMetric metric, string source, string token)
        {
            // Wrapping in a one-element list lets single and batch posts share one request
            // builder, so the body is still a JSON array.
            PostMetricData(new List<DCSMetric> { metric }, source, token);
        }
        public static void PostMetricData(List<DCSMetric> metrics, string source, string token)
        {
            // Checked before the request is built, so a null or whitespace token throws without
            // any network traffic.
            if (!Validator.IsValidToken(token))
            {
                throw new Exception("[RalleroSDKClient PostMetricData] Missing Authentication Token");
            }
            //SETUP
            var restRequest = new RestRequest($"/metric/{source}", Method.POST);
            restRequest.RequestFormat = DataFormat.Json;
            // With the path above, source "game1" posts to the base URL plus /metric/game1, with
            // the header value "Bearer " followed by the token.
            restRequest.AddHeader("authorization", "Bearer " + token);

            // A List<DCSMetric> is not a List<object>, so the items are copied into one to match
            // AddToBody; a null list throws ArgumentNullException here, and an empty list still
            // sends a POST.
            List<object> objects = metrics.Select(item => (object)item).ToList();

            // Flattens each metric's properties and Fields into one JSON object; a null item in
            // the list throws there.
            restRequest.AddToBody(objects);

            // A new client per call picks up the current _env.
            var restClient = new RestClient(_env);

            // Blocks the caller until the reply arrives.
            IRestResponse response = restClient.Execute(restRequest);

            //Check Status
            if (!response.StatusCode.Equals(HttpStatusCode.OK))
            {
                // Any status other than 200, including other 2xx codes, throws; the message is the
                // response body and the inner exception is RestSharp's transport error, if any.
                throw new ApplicationException(response.Content, response.ErrorException);
            }
        }

        //Omit token local
        public static async Task PostMetricDataAsync(DCSMetric metric, string source)
        {

            // Awaits the token overload, which receives _token as it is at this moment.
            await PostMetricDataAsync(metric, source, _token);

        }

        public static async Task PostMetricDataAsync(List<DCSMetric> metrics, string source)
        {

            await PostMetricDataAsync(metrics, source, _token);

        }

        //Included token local
        public static async Task PostMetricDataAsync(DCSMetric metric, string source, string token)
        {

            // Same one-element wrapping as the sync form.
            await PostMetricDataAsync(new List<DCSMetric> { metric }, source, token);

        }

        public static async Task PostMetricDataAsync(List<DCSMetric> metrics, string source, string token)
        {

            if (!Validator.IsValidToken(token))
            {
                throw new Exception("[RalleroSDKClient PostMetricDataAsync] Missing Authentication Token");
            }
            // SETUP

            var restRequest = new RestRequest($"/metric/{source}", Method.POST);
            restRequest.RequestFormat = DataFormat.Json;
            restRequest.AddHeader("authorization", "Bearer " + token);

            List<object> objects = metrics.Select(item => (object)item).ToList();

            restRequest.AddToBody(objects);

            // ConfigureAwait(false) on the send below lets the rest of this method resume without
            // returning to the caller's synchronization context.
            var restClient = new RestClient(_env);

            // ASYNC CALL METHOD

            var response = await restClient.ExecuteTaskAsync(restRequest).ConfigureAwait(false);
            //Check Status
            if (!response.StatusCode.Equals(HttpStatusCode.OK))
            {
                // Unlike the sync path, this throws a plain Exception whose message holds only the
                // transport error text, not the response body; with no transport error the message
                // ends after the prefix.
                throw new Exception($"[RalleroSDKClient PostMetricDataAsync] {response.ErrorException}");
            }

        }
        #endregion


        #region Post Log Data
        //Omit token local
        public static void PostLogData(DCSLog log, string source)
        {
            PostLogData(log, source, _token);
        }

        public static void PostLogData(List<DCSLog> logs, string source)
        {
            PostLogData(logs, source, _token);
        }

        //Included token local
        public static void PostLogData(DCSLog log, string source, string token)
        {
            PostLogData(new List<DCSLog> { log }, source, token);
        }
        /// <summary>
        /// Same steps as the metric batch post, sent to /log/{source}.
        /// </summary>
        public static void PostLogData(List<DCSLog> logs, string source, string token)
        {
            if (!Validator.IsValidToken(token))
            {
                throw new Exception("[RalleroSDKClient PostLogData] Missing Authentication Token");
            }
            //SETUP
            var restRequest = new RestRequest($"/log/{source}", Method.POST);
            restRequest.RequestFormat = DataFormat.Json;
            restRequest.AddHeader("authorization", "Bearer " + token);

            List<object> objects = logs.Select(item => (object)item).ToList();

            restRequest.AddToBody(objects);

            var restClient = new RestClient(_env);

            IRestResponse response = restClient.Execute(restRequest);

            //Check Status
            if (!response.StatusCode.Equals(HttpStatusCode.OK))
            {
                throw new ApplicationException(response.Content, response.ErrorException);
            }

        }

        //Omit token local
        public static async Task PostLogDataAsync(DCSLog log, string source)
        {

            await PostLogDataAsync(log, source, _token);

        }

        public static async Task PostLogDataAsync(List<DCSLog> logs, string source)
        {

            await PostLogDataAsync(logs, source, _token);

        }

        //Included token local
        public static async Task PostLogDataAsync(DCSLog log, string source, string token)
        {

            await PostLogDataAsync(new List<DCSLog> { log }, source, token);

        }

        /// <summary>
        /// Async form of the log post, with the same checks and the same plain-Exception failure as
        /// the async metric post.
        /// </summary>
        public static async Task PostLogDataAsync(List<DCSLog> logs, string source, string token)
        {

            if (!Validator.IsValidToken(token))
            {
                throw new Exception("[RalleroSDKClient PostLogDataAsync] Missing Authentication Token");
            }
            // SETUP

            var restRequest = new RestRequest($"/log/{source}", Method.POST);
            restRequest.RequestFormat = DataFormat.Json;
            restRequest.AddHeader("authorization", "Bearer " + token);

            List<object> objects = logs.Select(item => (object)item).ToList();

            restRequest.AddToBody(objects);

            var restClient = new RestClient(_env);

            // ASYNC CALL METHOD

            var response = await restClient.ExecuteTaskAsync(restRequest).ConfigureAwait(false);
            //Check Status
            if (!response.StatusCode.Equals(HttpStatusCode.OK))
            {
                throw new Exception($"[RalleroSDKClient PostLogDataAsync] {response.ErrorException}");
            }

        }
        #endregion

        #region Post Config Data
        //Omit token local
        public static void PostConfigData(DCSConfig config, string source)
        {
            PostConfigData(config, source, _token);
        }

        public static void PostConfigData(List<DCSConfig> configs, string source)
        {
            PostConfigData(configs, source, _token);
        }

        //Included token local
        public static void PostConfigData(DCSConfig config, string source, string token)
        {
            PostConfigData(new List<DCSConfig> { config }, source, token);
        }
        /// <summary>
        /// Same steps as the metric batch post, sent to /config/{source}.
        /// </summary>
        public static void PostConfigData(List<DCSConfig> configs, string source, string token)
        {
            if (!Validator.IsValidToken(token))
            {
                throw new Exception("[RalleroSDKClient PostConfigData] Missing Authentication Token");
            }
            //SETUP
            var restRequest = new RestRequest($"/config/{source}", Method.POST);
            restRequest.RequestFormat = DataFormat.Json;
            restRequest.AddHeader("authorization", "Bearer " + token);

            List<object> objects = configs.Select(item => (object)item).ToList();

            restRequest.AddToBody(objects);

            var restClient = new RestClient(_env);

            IRestResponse response = restClient.Execute(restRequest);

            //Check Status
            if (!response.StatusCode.Equals(HttpStatusCode.OK))
            {
                throw new ApplicationException(response.Content, response.ErrorException);
            }

        }

        //Omit token local
        public static async Task PostConfigDataAsync(DCSConfig config, string source)
        {

            await PostConfigDataAsync(config, source, _token);

        }

        public static async Task PostConfigDataAsync(List<DCSConfig> configs, string source)
        {

            await PostConfigDataAsync(configs, source, _token);

        }

        //Included token local
        public static async Task PostConfigDataAsync(DCSConfig config, string source, string token)
        {

            await PostConfigDataAsync(new List<DCSConfig> { config }, source, token);

        }

        /// <summary>
        /// Async form of the config post, failing the same way as the other async posts.
        /// </summary>
        public static async Task PostConfigDataAsync(List<DCSConfig> configs, string source, string token)
        {

            if (!Validator.IsValidToken(token))
            {
                throw new Exception("[RalleroSDKClient PostConfigDataAsync] Missing Authentication Token");
            }
            // SETUP

            var restRequest = new RestRequest($"/config/{source}", Method.POST);
            restRequest.RequestFormat = DataFormat.Json;
            restRequest.AddHeader("authorization", "Bearer " + token);

            List<object> objects = configs.Select(item => (object)item).ToList();

            restRequest.AddToBody(objects);

            var restClient = new RestClient(_env);

            // ASYNC CALL METHOD

            var response = await restClient.ExecuteTaskAsync(restRequest).ConfigureAwait(false);
            //Check Status
            if (!response.StatusCode.Equals(HttpStatusCode.OK))
            {
                throw new Exception($"[RalleroSDKClient PostConfigDataAsync] {response.ErrorException}");
            }

        }
        #endregion

    }
}
