/*
 * Restores each window's last size and position from settings keyed by the window's type name, and
 * saves them back when it closes; Restore must run once after InitializeComponent so its Closing
 * hook is attached. Restored bounds are clamped to the screen, and saves skip minimized windows.
 */
using System;
using System.ComponentModel;
using System.Windows;
using CydaRel.Core;

namespace CydaRel;

/// <summary>窗口大小/位置的记忆。弹出子窗口都接在这里——每个都自己记，打开的时候到处飘、大小都忘掉。</summary>
internal static class WindowMemory
{
    /// <summary>接在 InitializeComponent 之后调用：给窗口挂上「关闭时记下位置」，并还原上次的位置/大小。</summary>
    public static void Restore(Window window)
    {
        window.Closing += Save;

        // Without a saved entry the window keeps its own startup size and placement.
        if (!App.Settings.WindowPlaces.TryGetValue(Key(window), out var place))
        { return; }

        var screen = new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
            SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
        var work = SystemParameters.WorkArea;
        var sizable = window.ResizeMode is ResizeMode.CanResize or ResizeMode.CanResizeWithGrip;
        var width = window.ActualWidth;
        var height = window.ActualHeight;

        // 能调大小的窗口才把记下的宽高还回去——固定大小（对话框）的 Width 是写死的，别动它。
        if (sizable && window.SizeToContent == SizeToContent.Manual
            && place.Width > 100 && place.Height > 100)
        {
            // Width is clamped to the virtual screen and height to the primary work area; saved
            // sizes of 100 or less are ignored.
            width = Math.Min(Math.Max(place.Width, window.MinWidth), screen.Width);
            height = Math.Min(Math.Max(place.Height, window.MinHeight), work.Height);
            window.Width = width;
            window.Height = height;
        }

        var bounds = new Rect(place.Left, place.Top, width, height);
        // Requires a strip of title bar on screen: the left edge at least 80 px from the right
        // edge and the top at least 40 above the bottom.
        var visible = screen.IntersectsWith(bounds)
            && bounds.Left + 80 < screen.Right            // 至少得露出点标题栏，别整个掉出边去
            && bounds.Top >= screen.Top - 10 && bounds.Top + 40 < screen.Bottom;
        if (visible)
        {
            window.WindowStartupLocation = WindowStartupLocation.Manual;
            window.Left = place.Left;
            window.Top = Math.Min(place.Top, work.Bottom - 60);     // 标题栏要露出来，别落在任务栏下面
        }

        if (place.Maximized && sizable)
        { window.WindowState = WindowState.Maximized; }
    }

    /// <summary>
    /// All instances of one window class share one saved place.
    /// </summary>
    private static string Key(Window window) => window.GetType().Name;

    private static void Save(object? sender, CancelEventArgs e)
    {
        // Skips saving when an earlier handler has already cancelled closing.
        if (e.Cancel || sender is not Window window || window.WindowState == WindowState.Minimized)
        { return; }

        // 最大化时记「没最大化之前」的位置——不然下次还原出来就是个铺满全屏的框。
        var bounds = window.WindowState == WindowState.Maximized ? window.RestoreBounds
            : new Rect(window.Left, window.Top, window.ActualWidth, window.ActualHeight);
        if (bounds.IsEmpty || double.IsNaN(bounds.Left))
        { return; }

        App.Settings.WindowPlaces[Key(window)] = new WindowPlace
        {
            Left = Math.Round(bounds.Left), Top = Math.Round(bounds.Top),
            Width = Math.Round(bounds.Width), Height = Math.Round(bounds.Height),
            Maximized = window.WindowState == WindowState.Maximized,
        };
        // An IO or access failure while writing settings is ignored so the window still closes.
        try { App.SaveSettings(); } catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException) { }
    }
}
