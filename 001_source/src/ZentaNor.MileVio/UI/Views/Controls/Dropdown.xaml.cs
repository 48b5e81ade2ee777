/*
 * Shows a dropdown whose menu is run by a platform service that the view resolves from its
 * handler's services when it loads. ItemsSource and DisplayMemberName are passed to that service
 * to build the menu entries. Picking an entry raises the service's event, which writes
 * SelectedItem; that property is two-way by default. A label shows the selected item's display
 * member through a binding path.
 */
using System.Collections;
using Microsoft.Extensions.DependencyInjection;
using ZentaNor.MileVio.Client.Common.Interfaces;

namespace ZentaNor.MileVio.Client.UI.Views.Controls;

public partial class Dropdown : ContentView
{
    /// <summary>
    /// Stays null until DropdownLoaded runs, so the callbacks below use null-conditional calls and
    /// do nothing before load.
    /// </summary>
    private IPlatformDropdownMenuManager? platformDropdownMenuManager;

    public Dropdown()
    {
        InitializeComponent();
    }

    public static readonly BindableProperty ItemsSourceProperty =
        BindableProperty.Create(
            nameof(ItemsSource),
            typeof(IList),
            typeof(Dropdown),
            propertyChanged: OnItemsSourceChanged);
    public static readonly BindableProperty SelectedItemProperty =
        BindableProperty.Create(
            nameof(SelectedItem),
            typeof(object),
            typeof(Dropdown),
            defaultBindingMode: BindingMode.TwoWay);

    public IList ItemsSource
    {
        get => (IList)GetValue(ItemsSourceProperty);
        set => SetValue(ItemsSourceProperty, value);
    }

    public object SelectedItem
    {
        get => GetValue(SelectedItemProperty);
        set => SetValue(SelectedItemProperty, value);
    }

    /// <summary>
    /// A plain property, not a bindable one: setting it after load neither rebuilds the menu nor
    /// changes the label's binding path.
    /// </summary>
    public string? DisplayMemberName { get; set; }

    static void OnItemsSourceChanged(BindableObject bindable, object oldValue, object newValue)
    {
        var dropdownView = bindable as Dropdown;
        // Before load the manager is null and nothing happens; DropdownLoaded then sends the
        // current list itself.
        dropdownView?.platformDropdownMenuManager?.UpdateDropdownItems(dropdownView.ItemsSource, dropdownView.DisplayMemberName);
    }

    private void DropdownLoaded(object sender, EventArgs e)
    {
        platformDropdownMenuManager = Handler!.MauiContext.Services.GetService<IPlatformDropdownMenuManager>();

        platformDropdownMenuManager.OnItemSelected += PlatformDropdownMenuItemSelected;
        platformDropdownMenuManager.InitializeMenu(this);
        platformDropdownMenuManager.UpdateDropdownItems(ItemsSource, DisplayMemberName);
        platformDropdownMenuManager.ChangeEnabledState(IsEnabled);
        DropdownTextPart.BindingContext = this;
        // With DisplayMemberName "Name" the path is "SelectedItem.Name", so the label follows the
        // chosen object's Name.
        DropdownTextPart.SetBinding(Microsoft.Maui.Controls.Label.TextProperty, new Binding { Path = $"{nameof(SelectedItem)}.{DisplayMemberName}", Mode = BindingMode.OneWay });
    }

    private void DropdownUnloaded(object sender, EventArgs e)
    {
        platformDropdownMenuManager!.Dispose();
    }

    private void PlatformDropdownMenuItemSelected(object? sender, object dropdownMenuSelectedItem)
    {
        SelectedItem = dropdownMenuSelectedItem;
    }

    /// <summary>
    /// Only IsEnabled changes are forwarded, so the platform menu's enabled state follows the view
    /// after load.
    /// </summary>
    private void OnPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (string.Equals(e.PropertyName, nameof(IsEnabled)))
        {
            platformDropdownMenuManager?.ChangeEnabledState(IsEnabled);
        }
    }
}
