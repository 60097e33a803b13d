// Stands in for MaterialDesignThemes (PackIcon, PackIconKind), which the package registry does
// not serve. Only the icon kinds the app names are here; their path data comes from the served
// Material.Icons package.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using Material.Icons;

[assembly: XmlnsDefinition("http://materialdesigninxaml.net/winfx/xaml/themes", "MaterialDesignThemes.Wpf")]

namespace MaterialDesignThemes.Wpf
{
    public enum PackIconKind
    {
        Alarm,
        CheckboxMarkedCircleOutline,
        Close,
        Eye,
        EyeOff,
        InformationOutline,
        Snooze
    }

    /// <summary>Draws the icon named by Kind, filled with Foreground and scaled to its size.</summary>
    public class PackIcon : Control
    {
        public static readonly DependencyProperty KindProperty = DependencyProperty.Register(
            nameof(Kind), typeof(PackIconKind), typeof(PackIcon),
            new FrameworkPropertyMetadata(PackIconKind.Alarm, FrameworkPropertyMetadataOptions.AffectsRender));

        public PackIconKind Kind
        {
            get => (PackIconKind)GetValue(KindProperty);
            set => SetValue(KindProperty, value);
        }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (e.Property == ForegroundProperty) InvalidateVisual();
        }

        protected override void OnRender(DrawingContext dc)
        {
            var geometry = Geometry.Parse(MaterialIconDataProvider.GetData(ToMaterialKind(Kind))).Clone();
            // Material icons are drawn on a 24 x 24 grid.
            geometry.Transform = new ScaleTransform(ActualWidth / 24.0, ActualHeight / 24.0);
            dc.DrawGeometry(Foreground, null, geometry);
        }

        private static MaterialIconKind ToMaterialKind(PackIconKind kind) => kind switch
        {
            PackIconKind.CheckboxMarkedCircleOutline => MaterialIconKind.CheckboxMarkedCircleOutline,
            PackIconKind.Close => MaterialIconKind.Close,
            PackIconKind.Eye => MaterialIconKind.Eye,
            PackIconKind.EyeOff => MaterialIconKind.EyeOff,
            PackIconKind.InformationOutline => MaterialIconKind.InformationOutline,
            PackIconKind.Snooze => MaterialIconKind.AlarmSnooze,
            _ => MaterialIconKind.Alarm
        };
    }
}
