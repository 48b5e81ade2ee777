/*
 * Wraps an inner entry (EntryControl) in a reusable view that exposes bindable value, validation
 * and colour properties. When the view loads, it gets an IPlatformEntryManager from the handler's
 * MAUI service container, hands it the inner entry and applies the current border colour. Later
 * border-colour changes are passed to that manager, and it is disposed when the view unloads. With
 * NumbersOnly set, each text change is filtered so the entry holds only integer text and is never
 * left empty.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using ZentaNor.MileVio.Client.Common.Interfaces;

namespace ZentaNor.MileVio.Client.UI.Views.Controls;

public partial class ValidatableEntry : ContentView
{
	/// <summary>
	/// Two-way by default, so a binding on Value writes changes back to its source without setting
	/// Mode.
	/// </summary>
	public static readonly BindableProperty ValueProperty = BindableProperty.Create(
		nameof(Value),
		typeof(object),
		typeof(ValidatableEntry),
		null,
		BindingMode.TwoWay);
	
	public static readonly BindableProperty IsValidProperty = BindableProperty.Create(
		nameof(IsValid),
		typeof(bool),
		typeof(ValidatableEntry),
		true,
		BindingMode.OneWay);
	
	public static readonly BindableProperty ValidationErrorProperty = BindableProperty.Create(
		nameof(ValidationError),
		typeof(string),
		typeof(ValidatableEntry),
		string.Empty,
		BindingMode.OneWay);
	
	/// <summary>
	/// Defaults to int.MaxValue, which in practice means no length limit unless one is set.
	/// </summary>
	public static readonly BindableProperty MaxLengthProperty = BindableProperty.Create(
		nameof(MaxLength),
		typeof(int),
		typeof(ValidatableEntry),
		defaultValue: int.MaxValue,
		defaultBindingMode: BindingMode.OneWay);
	
	public static readonly BindableProperty TextColorProperty = BindableProperty.Create(
		nameof(TextColor),
		typeof(Color),
		typeof(ValidatableEntry),
		null!,
		BindingMode.OneWay);
	
	public static readonly BindableProperty EntryBackgroundColorProperty = BindableProperty.Create(
		nameof(EntryBackgroundColor),
		typeof(Color),
		typeof(ValidatableEntry),
		null!,
		BindingMode.OneWay);
	
	/// <summary>
	/// Changes run OnBorderColorPropertyChanged, which passes the colour to the platform manager
	/// once it exists.
	/// </summary>
	public static readonly BindableProperty BorderColorProperty = BindableProperty.Create(
		nameof(BorderColor),
		typeof(Color),
		typeof(ValidatableEntry),
		null!,
		BindingMode.OneWay,
		propertyChanged: OnBorderColorPropertyChanged);

	public static readonly BindableProperty ValidationErrorBorderColorProperty = BindableProperty.Create(
		nameof(ValidationErrorBorderColor),
		typeof(Color),
		typeof(ValidatableEntry),
		default!,
		BindingMode.OneWay);
	
	public static readonly BindableProperty ValidationErrorBackgroundColorProperty = BindableProperty.Create(
		nameof(ValidationErrorBackgroundColor),
		typeof(Color),
		typeof(ValidatableEntry),
		default!,
		BindingMode.OneWay);
	
	public static readonly BindableProperty ValidationErrorTextColorProperty = BindableProperty.Create(
		nameof(ValidationErrorTextColor),
		typeof(Color),
		typeof(ValidatableEntry),
		default!,
		BindingMode.OneWay);
	
	public ValidatableEntry()
	{
		InitializeComponent();
	}
	
	public object Value
	{
		get => GetValue(ValueProperty);
		set => SetValue(ValueProperty, value);
	}
	
	public bool IsValid
	{
		get { return (bool) GetValue(IsValidProperty); }
		set { SetValue(IsValidProperty, value); }
	}
	
	public int MaxLength
	{
		get { return (int)GetValue(MaxLengthProperty); }
		set { SetValue(MaxLengthProperty, value); }
	}
	
	public string ValidationError
	{
		get { return (string) GetValue(ValidationErrorProperty); }
		set { SetValue(ValidationErrorProperty, value); }
	}
	
	public Color EntryBackgroundColor
	{
		get { return (Color)GetValue(EntryBackgroundColorProperty); }
		set { SetValue(EntryBackgroundColorProperty, value); }
	}
	
	public Color TextColor
	{
		get { return (Color)GetValue(TextColorProperty); }
		set { SetValue(TextColorProperty, value); }
	}
	
	public Color BorderColor
	{
		get => (Color) GetValue(BorderColorProperty);
		set => SetValue(BorderColorProperty, value);
	}
	
	public Color ValidationErrorTextColor
	{
		get { return (Color)GetValue(ValidationErrorTextColorProperty); }
		set { SetValue(ValidationErrorTextColorProperty, value); }
	}
	
	public Color ValidationErrorBackgroundColor
	{
		get { return (Color)GetValue(ValidationErrorBackgroundColorProperty); }
		set { SetValue(ValidationErrorBackgroundColorProperty, value); }
	}
	
	public Color ValidationErrorBorderColor
	{
		get { return (Color)GetValue(ValidationErrorBorderColorProperty); }
		set { SetValue(ValidationErrorBorderColorProperty, value); }
	}
	
	/// <summary>
	/// A plain property, not bindable, read on every text change.
	/// </summary>
	public bool NumbersOnly { get; set; }

	/// <summary>
	/// Stays null until the loaded handler runs and is disposed by the unloaded handler.
	/// </summary>
	private IPlatformEntryManager platformEntryManager;
	
	private static void OnBorderColorPropertyChanged(BindableObject bindable, object oldValue, object newValue)
	{
		var control = (ValidatableEntry)bindable;
		
		// A null colour is ignored, so the native border keeps its last colour. Before load the
		// manager is null and the call is skipped, and the loaded handler applies the value then.
		if (newValue != null && control != null)
		{
			control.platformEntryManager?.SetBorderColor((Color)newValue);
		}
	}
	
	private void EntryControlTextChanged(object sender, TextChangedEventArgs e)
	{
		if (!NumbersOnly)
		{
			return;
		}

		if (!string.IsNullOrEmpty(e.NewTextValue))
		{
			// int.TryParse allows surrounding whitespace and a sign, so " 5" parses and is trimmed
			// to "5", and "-3" is kept.
			if (int.TryParse(e.NewTextValue, out _))
			{
				if (!string.Equals(e.NewTextValue, e.NewTextValue.Trim()))
				{
					EntryControl.Text = e.NewTextValue.Trim();
				}
			}
			else
			{
				// Rejected input is undone: typing "12a" after "12" puts "12" back.
				EntryControl.Text = e.OldTextValue;
			}
		}
		else
		{
			// Clearing the field puts "0" back and selects it so the next keystroke replaces it.
			// This raises TextChanged again with "0", which parses and is left alone, so it does
			// not loop.
			EntryControl.Text = 0.ToString();
			platformEntryManager.SelectAllText();
		}
	}
	
	private void EntryControlFocused(object sender, FocusEventArgs e)
	{
		// A field showing 0 is fully selected on focus, so typing overwrites the zero.
		if (NumbersOnly && int.TryParse(EntryControl.Text, out int parsedResult) && Equals(parsedResult, 0))
		{
			platformEntryManager.SelectAllText();
		}
	}
	
	private void ValidatableEntryControlLoaded(object sender, EventArgs e)
	{
		// Resolved per control instance from the handler's context, so the handler must already be
		// attached.
		platformEntryManager = Handler.MauiContext.Services.GetService<IPlatformEntryManager>();
		platformEntryManager.InitializePlatformManager(EntryControl);
		if (BorderColor != null)
		{
			platformEntryManager.SetBorderColor(BorderColor);
		}
	}

	private void ValidatableEntryControlUnloaded(object sender, EventArgs e)
	{
		platformEntryManager.Dispose();
	}
}
