/*
 * Check box with a caption, exposing Text and IsChecked as bindable properties for its XAML
 * content.
 */
using Microsoft.Maui.Controls;

namespace ZentaNor.MileVio.Client.UI.Views.Controls;

public partial class LabeledCheckBox : ContentView
{
	public static readonly BindableProperty TextProperty = BindableProperty.Create(
		nameof(Text),
		typeof(string),
		typeof(LabeledCheckBox),
		string.Empty,
		BindingMode.OneWay);

	/// <summary>
	/// Two-way by default, so toggling writes back to the bound source unless the binding says
	/// otherwise.
	/// </summary>
	public static readonly BindableProperty IsCheckedProperty = BindableProperty.Create(
		nameof(IsChecked),
		typeof(bool),
		typeof(LabeledCheckBox),
		false,
		BindingMode.TwoWay);

	public LabeledCheckBox()
	{
		InitializeComponent();
	}

	public string Text
	{
		get => (string)GetValue(TextProperty);
		set => SetValue(TextProperty, value);
	}

	public bool IsChecked
	{
		get => (bool)GetValue(IsCheckedProperty);
		set => SetValue(IsCheckedProperty, value);
	}
}
