/*
 * Picks a label's foreground: text starting with ✓ gets one shared dark red brush, and any other
 * value gets none.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace CydaRel;

/// <summary>WPF 里没有 CSS 伪元素 ::after，这个转换器把以 ✓ 开头的标签变成深红色。</summary>
public sealed class MarkForegroundConverter : IValueConverter
{
    private static readonly Brush DoneText = new SolidColorBrush(Color.FromRgb(0x9B, 0x1C, 0x1C));

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is string s && s.StartsWith('✓') ? DoneText : DependencyProperty.UnsetValue;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
}
