/*
 * Busy overlay whose visibility follows IsRunning, so binding IsRunning alone shows and hides it.
 */
using Microsoft.Maui.Controls;

namespace ZentaNor.MileVio.Client.UI.Views.Controls;

public partial class OverlayActivityIndicator : ContentView
{
	/// <summary>
	/// The callback copies each new value into IsVisible.
	/// </summary>
	public static readonly BindableProperty IsRunningProperty = BindableProperty.Create(
		nameof(IsRunning),
		typeof(bool),
		typeof(OverlayActivityIndicator),
		false,
		BindingMode.OneWay,
		propertyChanged: (bindable, _, newValue) => ((OverlayActivityIndicator)bindable).IsVisible = (bool)newValue);

	public OverlayActivityIndicator()
	{
		InitializeComponent();
	}

	public bool IsRunning
	{
		get => (bool)GetValue(IsRunningProperty);
		set => SetValue(IsRunningProperty, value);
	}
}
