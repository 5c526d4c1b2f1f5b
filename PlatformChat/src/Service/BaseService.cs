/*
 * Each service gets its own HttpClient, and every request from that instance shares it, including
 * its default headers.
 */
using System.Net.Http;

namespace PlatformChat.Service
{
    public abstract class BaseService
    {
        protected readonly HttpClient PlatformHttpClient = new HttpClient();

        protected BaseService()
        {
        }
    }
}
