/*
 * Resource dictionary whose entries are loaded from its companion XAML when constructed.
 */
using Xamarin.Forms;
namespace PlatformChat.Themes{
public partial class CommonTheme : ResourceDictionary{
	
	public CommonTheme() 
	{
		InitializeComponent();
	}
}}
