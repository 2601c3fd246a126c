/*
 * What the order window hands to the core: grid rows as LineItem saved through InsertOrder and
 * UpdateOrder, and the drawing tool's clipboard merged into the lines with its archive saved.
 */
using CydaRel.Core;
using CydaRel.Tests.Db;

namespace CydaRel.Tests.Orders;

public sealed class OrderEditTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance per test, so each test gets its own database, deleted in Dispose.
    /// </summary>
    readonly TempDb _t = new();
    readonly Project _project;

    public OrderEditTests() => _project = _t.AddProject("测试项目");

    public void Dispose() => _t.Dispose();

    /// <summary>Saves a new order the way ForNew does.</summary>
    ProjectOrder SaveNew(params LineItem[] items) => _t.AddOrder(_project, [.. items.Select(i => i.ToLine())]);

    /// <summary>Reads an order back the way ForEdit does.</summary>
    (ProjectOrder Order, List<LineItem> Items) Load(string id)
    {
        // The null-forgiving value assumes the order exists.
        var (order, lines) = _t.Repo.GetOrder(id)!.Value;
        return (order, lines.Select(LineItem.From).ToList());
    }

    [Fact]
    public void Lines_SaveWithAmounts_AndAManualAmountIsKeptUntilReset()
    {
        var manual = new LineItem { Kind = OrderLine.ProcessKind, ItemName = "安装", Qty = 1, UnitPrice = 200 };
        // Setting Amount by hand marks the line manual, as the reload shows.
        manual.Amount = 150;
        var order = SaveNew(manual, new LineItem { ItemName = "台面", Qty = 2.5m, Unit = "㎡", UnitPrice = 3.333m });

        var (stored, items) = Load(order.Id);
        // Worked: 2.5 × 3.333 = 8.3325 is saved as 8.33. The manual 150 is kept over 1 × 200.
        Assert.Equal([150m, 8.33m], items.Select(l => l.Amount));
        Assert.Equal([true, false], items.Select(l => l.AmountManual));

        // Editing quantities recalculates only the line whose amount was not typed by hand.
        items[0].Qty = 3;
        items[1].Qty = 3;
        _t.Repo.UpdateOrder(stored, [.. items.Select(i => i.ToLine())]);
        (stored, items) = Load(order.Id);
        // Worked: 3 × 3.333 = 9.999 becomes 10, while the manual line stays 150 rather than 3 ×
        // 200.
        Assert.Equal([150m, 10m], items.Select(l => l.Amount));
        Assert.True(items[0].AmountManual);

        items[0].ResetAmount();
        _t.Repo.UpdateOrder(stored, [.. items.Select(i => i.ToLine())]);
        var after = _t.Repo.GetOrder(order.Id)!.Value.Lines[0];
        // After ResetAmount the amount is computed again: 3 × 200 = 600, and the line is no longer
        // manual.
        Assert.Equal((600m, false), (after.Amount, after.AmountManual));
    }

    [Fact]
    public void QddClipboard_MergesIntoLines_AndSavesItsArchive()
    {
        var order = SaveNew(
            new LineItem { ItemName = "台面", Qty = 2, UnitPrice = 100 },
            new LineItem { ItemName = "侧板", Qty = 1, Note = QddLineMerge.QddNote },
            new LineItem { ItemName = "挡水", Qty = 5, Note = QddLineMerge.QddNote });
        const string clipboard = """
            {"drawingPath":"D:\\图纸\\厨房.dwg","title":"厨房","lines":[
              {"kind":"材料","name":"侧板","qty":"4","unit":"块"},
              {"kind":"加工","name":"开孔","qty":"2","unit":"个"}],
             "headers":["编号","材料","长","高","数量"],
             "rows":[["A1","白麻","600","300","2"],["A2","白麻","300","300",""]]}
            """;

        var qdd = QddImport.Parse(clipboard)!;
        var (stored, items) = Load(order.Id);
        // Merge changes items in place, which is why items are what gets saved. 侧板, marked as a
        // drawing line, takes the clipboard's 4. 挡水, a drawing line missing from the clipboard, is
        // removed. 开孔 is added. 台面 has no drawing note and is left alone.
        var result = QddLineMerge.Merge(items, qdd.ToOrderLines(), items.Count);
        _t.Repo.UpdateOrder(stored, [.. items.Select(i => i.ToLine())]);
        _t.Repo.SavePieceArchive(qdd.ToArchive(order.Id));

        Assert.Equal((1, 1, 1), (result.Added.Count, result.Updated, result.Removed));
        var saved = _t.Repo.GetOrder(order.Id)!.Value.Lines;
        Assert.Equal(["台面", "侧板", "开孔"], saved.Select(l => l.ItemName));
        Assert.Equal([2m, 4m, 2m], saved.Select(l => l.Qty!.Value));
        // 台面 keeps 2 × 100; the merged lines have no unit price, so their amount is 0.
        Assert.Equal([200m, 0m, 0m], saved.Select(l => l.Amount));
        var archive = Assert.Single(_t.Repo.GetPieceArchives(order.Id));
        // Two rows, and a piece count of 3 from quantities "2" and "", so the blank quantity
        // counts as one piece.
        Assert.Equal(("厨房", @"D:\图纸\厨房.dwg", 2, 3), (archive.Title, archive.DrawingPath, archive.Rows.Count, archive.PieceCount));
    }
}
