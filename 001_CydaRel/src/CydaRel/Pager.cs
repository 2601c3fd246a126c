/*
 * Splits a list into pages of App.Settings.PageSize rows and puts a previous button, a page label
 * and a next button into a horizontal host panel. The owner calls Slice whenever it rebuilds its
 * list. Slice recomputes the page count, clamps Page, refreshes the bar and returns only the
 * current page's rows. A button click moves Page through Go and then runs the changed callback, so
 * the owner can rebuild by calling Slice again. Reset returns to the first page.
 */
using System.Windows;
using System.Windows.Controls;
using WpfButton = System.Windows.Controls.Button;

namespace CydaRel;

/// <summary>列表分页条：固定一个条数，超出时切页。</summary>
internal sealed class Pager
{
    private readonly TextBlock _text = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) };
    private readonly WpfButton _prev;
    private readonly WpfButton _next;
    private readonly Action _changed;
    /// <summary>
    /// Stays 1 until Slice runs, so Go accepts only page 0 before then.
    /// </summary>
    private int _pageCount = 1;

    /// <summary>host 一定要是横向排布的 Panel（WrapPanel 或 StackPanel）。</summary>
    public Pager(Panel host, Action changed)
    {
        _changed = changed;
        _prev = new WpfButton { Content = "‹ 上一页", MinWidth = 0, Padding = new Thickness(8, 1, 8, 1) };
        _next = new WpfButton { Content = "下一页 ›", MinWidth = 0, Padding = new Thickness(8, 1, 8, 1) };
        _prev.Click += (_, _) => Go(Page - 1);
        _next.Click += (_, _) => Go(Page + 1);
        host.Children.Add(_prev);
        host.Children.Add(_text);
        host.Children.Add(_next);
    }

    public int Page { get; private set; }

    /// <summary>取出当前页的条目。keep：返回 true 的条目不参与分页、始终显示（并会让页码跳到它所在的那一页）。</summary>
    public IReadOnlyList<T> Slice<T>(IReadOnlyList<T> rows, Func<T, bool>? keep = null)
    {
        var size = App.Settings.PageSize;
        if (size <= 0)
        {
            // A size of zero or less turns paging off. The whole list is returned and Update hides
            // the bar.
            Page = 0;
            _pageCount = 1;
            Update(rows.Count);
            return rows;
        }

        // Ceiling division: 25 rows with size 10 gives (25+9)/10 = 3 pages. Zero rows gives 0,
        // which is raised to 1.
        _pageCount = Math.Max(1, (rows.Count + size - 1) / size);
        if (keep != null)
            for (var i = 0; i < rows.Count; i++)
                if (keep(rows[i]))
                {
                    // The first kept row overrides the user's page. Row 23 with size 10 jumps to
                    // page 2.
                    Page = i / size;
                    break;
                }

        // Pulls Page back when the list has shrunk. Page 4 with only 3 pages becomes 2.
        Page = Math.Clamp(Page, 0, _pageCount - 1);
        Update(rows.Count);
        return rows.Skip(Page * size).Take(size).ToList();
    }

    public void Reset() => Page = 0;

    private void Go(int page)
    {
        if (page < 0 || page >= _pageCount) return;
        Page = page;
        _changed();
    }

    private void Update(int total)
    {
        var size = App.Settings.PageSize;
        // The bar only appears when the rows overflow one page.
        var paged = size > 0 && total > size;
        Vis(_prev, paged); Vis(_next, paged);
        _prev.IsEnabled = Page > 0;
        _next.IsEnabled = Page < _pageCount - 1;
        _text.Text = paged ? $"第 {Page + 1} / {_pageCount} 页（每页 {size}）" : "";
    }

    private static void Vis(UIElement element, bool shown) => element.Visibility = shown ? Visibility.Visible : Visibility.Collapsed;
}
