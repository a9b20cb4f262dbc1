using Xamarin.Forms;

namespace Mind
{
    /// <summary>The brand at the top of the menu: the logo glyph and the app's name.</summary>
    public class BrandBlock : ContentView
    {
        public BrandBlock()
        {
            Content = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Padding = new Thickness(20, 10),
                Children =
                {
                    new Label { Text = GrialShapesFont.LogoGrial, FontSize = 30, VerticalTextAlignment = TextAlignment.Center },
                    new Label { Text = "Mind Eventos", FontSize = 20, FontAttributes = FontAttributes.Bold, VerticalTextAlignment = TextAlignment.Center },
                },
            };
        }
    }
}
