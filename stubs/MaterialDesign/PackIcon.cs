// Stand-in for MaterialDesignThemes' PackIcon, whose package no registry serves: draws the Material
// Design icon of its Kind from the path data of the Material.Icons package.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using Material.Icons;

[assembly: XmlnsDefinition("http://materialdesigninxaml.net/winfx/xaml/themes", "MaterialDesignThemes.Wpf")]

namespace MaterialDesignThemes.Wpf
{
    public class PackIcon : Control
    {
        /// <summary>
        /// The icons' path data is drawn on a 24 by 24 grid.
        /// </summary>
        private const double IconGridSize = 24;

        public static readonly DependencyProperty KindProperty = DependencyProperty.Register(
            nameof(Kind), typeof(MaterialIconKind), typeof(PackIcon),
            new FrameworkPropertyMetadata(default(MaterialIconKind), FrameworkPropertyMetadataOptions.AffectsRender));

        static PackIcon()
        {
            WidthProperty.OverrideMetadata(typeof(PackIcon), new FrameworkPropertyMetadata(16.0));
            HeightProperty.OverrideMetadata(typeof(PackIcon), new FrameworkPropertyMetadata(16.0));
            ForegroundProperty.OverrideMetadata(typeof(PackIcon), new FrameworkPropertyMetadata(
                SystemColors.ControlTextBrush, FrameworkPropertyMetadataOptions.Inherits | FrameworkPropertyMetadataOptions.AffectsRender));
        }

        public MaterialIconKind Kind
        {
            get => (MaterialIconKind)GetValue(KindProperty);
            set => SetValue(KindProperty, value);
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            var geometry = Geometry.Parse(MaterialIconDataProvider.GetData(Kind));
            drawingContext.PushTransform(new ScaleTransform(ActualWidth / IconGridSize, ActualHeight / IconGridSize));
            drawingContext.DrawGeometry(Foreground, null, geometry);
            drawingContext.Pop();
        }
    }
}
