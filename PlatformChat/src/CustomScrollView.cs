using Xamarin.Forms;
using PlatformChat;

namespace PlatformChat
{
    /// <summary>
    /// Custom scroll view that extends the <see cref="Xamarin.Forms.ScrollView"/> class
    /// </summary>
    public class CustomScrollView : ScrollView 
    { }
}
