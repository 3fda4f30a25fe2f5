// Stand-in for MaterialDesignThemes' PopupBox, whose package no registry serves: a toggle button
// showing ToggleContent that opens its content in a popup, closed by a click outside.
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Markup;

namespace MaterialDesignThemes.Wpf
{
    [ContentProperty(nameof(PopupContent))]
    public class PopupBox : ToggleButton
    {
        public static readonly DependencyProperty ToggleContentProperty = DependencyProperty.Register(
            nameof(ToggleContent), typeof(object), typeof(PopupBox),
            new PropertyMetadata(null, (box, e) => ((PopupBox)box).Content = e.NewValue));

        private readonly Popup popup = new Popup { StaysOpen = false, Placement = PlacementMode.Bottom };

        public PopupBox()
        {
            popup.PlacementTarget = this;
            popup.SetBinding(Popup.IsOpenProperty, new Binding(nameof(IsChecked)) { Source = this, Mode = BindingMode.TwoWay });
            // While open, the button takes no hits, so the click that closes the popup does not reopen it.
            popup.Opened += (sender, e) => IsHitTestVisible = false;
            popup.Closed += (sender, e) => IsHitTestVisible = true;
            IsEnabledChanged += (sender, e) =>
            {
                if (!IsEnabled) IsChecked = false;
            };
        }

        public object ToggleContent
        {
            get => GetValue(ToggleContentProperty);
            set => SetValue(ToggleContentProperty, value);
        }

        public UIElement PopupContent
        {
            get => popup.Child;
            set => popup.Child = value;
        }
    }
}
