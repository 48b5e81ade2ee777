/*
 * Text-style button control exposing bindable Text and Command properties for its XAML content to
 * use.
 */
using System.Windows.Input;
using Microsoft.Maui.Controls;

namespace ZentaNor.MileVio.Client.UI.Views.Controls;

public partial class LinkButton : ContentView
{
	public static readonly BindableProperty TextProperty = BindableProperty.Create(
		nameof(Text),
		typeof(string),
		typeof(LinkButton),
		string.Empty,
		BindingMode.OneWay);

	/// <summary>
	/// Defaults to null; with one-way binding the control never pushes a command back to its
	/// source.
	/// </summary>
	public static readonly BindableProperty CommandProperty = BindableProperty.Create(
		nameof(Command),
		typeof(ICommand),
		typeof(LinkButton),
		null,
		BindingMode.OneWay);

	public LinkButton()
	{
		InitializeComponent();
	}

	public string Text
	{
		get => (string)GetValue(TextProperty);
		set => SetValue(TextProperty, value);
	}

	public ICommand Command
	{
		get => (ICommand)GetValue(CommandProperty);
		set => SetValue(CommandProperty, value);
	}
}
