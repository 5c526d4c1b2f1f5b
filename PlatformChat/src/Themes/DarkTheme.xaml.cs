/*
 * Resource dictionary filled from its paired XAML markup by the constructor's InitializeComponent
 * call.
 */
using Xamarin.Forms;
namespace PlatformChat.Themes{
public partial class DarkTheme : ResourceDictionary{
	
	public DarkTheme() 
	{
		InitializeComponent();
	}
}}
