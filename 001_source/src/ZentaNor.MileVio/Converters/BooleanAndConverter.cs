/*
 * Multi-binding converter that ANDs its bound values, treating anything other than a boxed true as
 * false.
 */
using System.Globalization;
using Microsoft.Maui.Controls;

namespace ZentaNor.MileVio.Client.Common;

/// <summary>
/// True when every bound value is true.
/// </summary>
public class BooleanAndConverter : IMultiValueConverter
{
    /// <summary>
    /// An empty values array gives true.
    /// </summary>
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture) => values.All(value => value is true);

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) => throw new NotSupportedException();
}
