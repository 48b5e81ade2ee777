/*
 * Serves as an abstract base page that keeps no window state of its own and hands every window
 * property read, write and event subscription straight to the wrapper passed to its constructor. A
 * derived page sets sizes, limits, title or resize and minimize flags through these members, and
 * each change lands on the wrapper at once.
 */
using System.Diagnostics.CodeAnalysis;

using ZentaNor.MileVio.Client.Common.Interfaces;

namespace ZentaNor.MileVio.Client.UI.Views;

public abstract class WindowContentPage : ContentPage
{
    #region Constructor

    public WindowContentPage
    (
        [NotNull]IPlatformWindowWrapper platformWindowWrapper
    )
    {
        // A null wrapper throws here, so every forwarding member below can dereference it without
        // a check.
        this.PlatformWindowWrapper = platformWindowWrapper ?? throw new ArgumentException(nameof(platformWindowWrapper));
    }

    #endregion Constructor
    #region Public Properties

    public IPlatformWindowWrapper PlatformWindowWrapper
    {
        get;
        // Only the constructor assigns this within the class, so the wrapper stays the same for
        // the page's lifetime.
        private set;
    }

    public bool WindowAllowResizing
    {
        get => this.PlatformWindowWrapper.WindowAllowResizing;
        set => this.PlatformWindowWrapper.WindowAllowResizing = value;
    }

    public bool WindowAllowMinimization
    {
        get => this.PlatformWindowWrapper.WindowAllowMinimization;
        set => this.PlatformWindowWrapper.WindowAllowMinimization = value;
    }

    public double WindowWidth
    {
        get => this.PlatformWindowWrapper.WindowWidth;
        set => this.PlatformWindowWrapper.WindowWidth = value;
    }

    public double WindowHeight
    {
        get => this.PlatformWindowWrapper.WindowHeight;
        set => this.PlatformWindowWrapper.WindowHeight = value;
    }

    /// <summary>
    /// Nothing here checks that minimums stay at or below the maximums or the current size; the
    /// values pass through as given.
    /// </summary>
    public double WindowMinimumWidth
    {
        get => this.PlatformWindowWrapper.WindowMinimumWidth;
        set => this.PlatformWindowWrapper.WindowMinimumWidth = value;
    }

    public double WindowMinimumHeight
    {
        get => this.PlatformWindowWrapper.WindowMinimumHeight;
        set => this.PlatformWindowWrapper.WindowMinimumHeight = value;
    }

    public double WindowMaximumWidth
    {
        get => this.PlatformWindowWrapper.WindowMaximumWidth;
        set => this.PlatformWindowWrapper.WindowMaximumWidth = value;
    }

    public double WindowMaximumHeight
    {
        get => this.PlatformWindowWrapper.WindowMaximumHeight;
        set => this.PlatformWindowWrapper.WindowMaximumHeight = value;
    }

    public string WindowTitle
    {
        get => this.PlatformWindowWrapper.WindowTitle;
        set => this.PlatformWindowWrapper.WindowTitle = value;
    }

    #endregion Public Properties
    #region Events

    public event EventHandler WindowShown
    {
        // Handlers are stored on the wrapper's event, not on the page, so removing one through the
        // page or through the wrapper detaches the same subscription.
        add => this.PlatformWindowWrapper.WindowShown += value;
        remove => this.PlatformWindowWrapper.WindowShown -= value;
    }

    public event EventHandler WindowClosed
    {
        add => this.PlatformWindowWrapper.WindowClosed += value;
        remove => this.PlatformWindowWrapper.WindowClosed -= value;
    }

    #endregion Events
}
