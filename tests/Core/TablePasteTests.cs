using CydaRel.Core;

namespace CydaRel.Tests.Core;

public class TablePasteTests
{
    [Fact]
    public void ParseRows_KeepsQuotedTabsAndNewlines_DropsBlankRows()
    {
        var rows = TablePaste.ParseRows("名称\t数量\r\n\"台面\t左\"\t2\n\t\n\"He said \"\"hi\"\"\"\t 3 \n");
        Assert.Equal(3, rows.Count);
        Assert.Equal(["名称", "数量"], rows[0]);
        Assert.Equal(["台面\t左", "2"], rows[1]);
        Assert.Equal(["He said \"hi\"", "3"], rows[2]);
    }
}
