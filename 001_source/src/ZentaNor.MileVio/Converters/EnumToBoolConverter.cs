using System.Globalization;
using Microsoft.Maui.Controls;

namespace ZentaNor.MileVio.Client.Common;

/// <summary>
/// True when the bound enum value is the converter parameter; a checked control sets the parameter back.
/// </summary>
public class EnumToBoolConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => Equals(value, parameter);

    /// <summary>
    /// Unchecking returns Binding.DoNothing, so the source keeps its value until another option is
    /// checked.
    /// </summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => value is true ? parameter : Binding.DoNothing;
}
