/*
 * Exposes the XAML-named listView through a public property so other code can reach it.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Mind
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class MasterPage : ContentPage
	{

		public ListView ListView { get { return listView; } }

		public MasterPage()
		{
			InitializeComponent();
		}
	}
}
