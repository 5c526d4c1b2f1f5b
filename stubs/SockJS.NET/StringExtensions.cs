// Stand-in for the SockJS.NET client library: only the string IsNullOrEmpty() extension the app calls.
namespace syp.biz.SockJS.NET.Common.Extensions
{
    public static class StringExtensions
    {
        public static bool IsNullOrEmpty(this string value)
        {
            return string.IsNullOrEmpty(value);
        }
    }
}
