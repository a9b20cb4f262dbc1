/*
 * A bindable badge view: a small label inside a rounded, shadowless frame. The three bindable
 * properties feed the label's text and colour and the frame's background through bindings whose
 * source is the badge itself.
 */
using Xamarin.Forms;

namespace Mind
{
    /// <summary>A small rounded count, drawn in its own colors.</summary>
    public class Badge : ContentView
    {
        /// <summary>
        /// Defaults to an empty string, so a new badge shows no text until one is set.
        /// </summary>
        public static readonly BindableProperty BadgeTextProperty =
            BindableProperty.Create(nameof(BadgeText), typeof(string), typeof(Badge), string.Empty);

        public static readonly BindableProperty BadgeTextColorProperty =
            BindableProperty.Create(nameof(BadgeTextColor), typeof(Color), typeof(Badge), Color.White);

        /// <summary>
        /// Defaults to red behind the white text default above it.
        /// </summary>
        public static readonly BindableProperty BadgeBackgroundColorProperty =
            BindableProperty.Create(nameof(BadgeBackgroundColor), typeof(Color), typeof(Badge), Color.Red);

        public Badge()
        {
            var label = new Label { FontSize = 12, HorizontalTextAlignment = TextAlignment.Center, VerticalTextAlignment = TextAlignment.Center };
            // The bindings use the badge itself as their source, so they follow its properties
            // whatever the surrounding BindingContext is.
            label.SetBinding(Label.TextProperty, new Binding(nameof(BadgeText), source: this));
            label.SetBinding(Label.TextColorProperty, new Binding(nameof(BadgeTextColor), source: this));
            var frame = new Frame { Padding = new Thickness(6, 2), CornerRadius = 10, HasShadow = false, Content = label };
            // The colour goes on the frame's own background, not on the badge, so only the rounded
            // shape is filled.
            frame.SetBinding(BackgroundColorProperty, new Binding(nameof(BadgeBackgroundColor), source: this));
            Content = frame;
        }

        public string BadgeText
        {
            get => (string)GetValue(BadgeTextProperty);
            set => SetValue(BadgeTextProperty, value);
        }

        public Color BadgeTextColor
        {
            get => (Color)GetValue(BadgeTextColorProperty);
            set => SetValue(BadgeTextColorProperty, value);
        }

        public Color BadgeBackgroundColor
        {
            get => (Color)GetValue(BadgeBackgroundColorProperty);
            set => SetValue(BadgeBackgroundColorProperty, value);
        }
    }
}
