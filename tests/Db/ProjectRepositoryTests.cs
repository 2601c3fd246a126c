/*
 * Projects through the repository: numbering, update, delete and restore with their audit, the
 * version check against stale saves, stage push to a single order, customers, and list renames.
 */
using CydaRel.Core;

namespace CydaRel.Tests.Db;

public class ProjectRepositoryTests
{
    [Fact]
    public void InsertProjects_NumbersByYear_KeepsGivenNumbers_SortsBySegments_AndRefusesTakenNumbers()
    {
        using var t = new TempDb();
        // Numbers follow the year of each project's date, and each year counts separately.
        var a = t.AddProject("A", date: new(2026, 3, 1));
        var b = t.AddProject("B", date: new(2026, 5, 1));
        var c = t.AddProject("C", date: new(2025, 5, 1));
        // A given number is kept, trimmed.
        t.AddProject("D", " 3-2 ");
        t.AddProject("E", "3-10");
        Assert.Equal(["2026001", "2026002", "2025001"], [a.ProjectNo, b.ProjectNo, c.ProjectNo]);
        // The list sorts descending by number segments compared as numbers. 3-10 therefore comes
        // above 3-2, which plain text order would not do.
        Assert.Equal(["2026002", "2026001", "2025001", "3-10", "3-2"], t.Repo.GetProjects().Select(i => i.Project.ProjectNo));

        // A deleted project's number stays taken, and one taken number rejects the whole batch.
        t.Repo.DeleteProject(a.Id);
        var batch = new[] { new Project { Name = "F", ProjectNo = "9", FolderPath = t.Dir }, new Project { Name = "G", ProjectNo = "2026001", FolderPath = t.Dir } };
        // After the refusal the count is still 5, so F, whose number is free, was not inserted
        // either.
        Assert.Throws<InvalidOperationException>(() => t.Repo.InsertProjects(batch));
        Assert.Equal(5, t.Repo.GetProjects().Count);
        // H is dated 2026, and a's deleted 2026001 is still taken, so H gets 2026003.
        Assert.Equal(["2026003"], t.Repo.GetProjectsByIds([t.AddProject("H", date: new(2026, 1, 1)).Id]).Select(i => i.Project.ProjectNo));
        Assert.Empty(t.Repo.GetProjectsByIds([]));
        // The folder map is keyed by the normalized path, and A's folder is in it.
        Assert.True(t.Repo.GetProjectFolders()[PathText.Normalize(Path.Combine(t.Dir, "A"))]);
    }

    [Fact]
    public void UpdateDeleteRestore_WriteRowStatusAndAudit()
    {
        using var t = new TempDb();
        // Audit entries take their user name and machine from AuditContext.Current, which the test
        // sets back to null at its end.
        AuditContext.Current = new("u1", "张三", "PC-1");
        t.Repo.SaveList("Statuses", ["下料", "加工", "完工"]);
        var p = t.AddProject("厨房");
        var edit = t.Repo.GetProject(p.Id)!;
        edit.Name = "厨房台面";
        // An empty ProjectNo keeps the stored number.
        edit.ProjectNo = "";
        edit.Stages["下料"] = "2026-10-30";
        edit.Stages["加工"] = "2026-11-01";
        edit.Extra["楼层"] = "3";
        t.Repo.UpdateProject(edit);

        var back = t.Repo.GetProject(p.Id)!;
        // Status becomes 加工, which follows 下料 both in the Statuses list and by date. RowVersion
        // rises to 1 and is written back into edit too.
        Assert.Equal(("厨房台面", p.ProjectNo, "加工", 1L), (back.Name, back.ProjectNo, back.Status, back.RowVersion));
        Assert.Equal(back.RowVersion, edit.RowVersion);
        Assert.Equal("3", back.ExtraValue("楼层"));
        t.Repo.DeleteProject(p.Id);
        Assert.True(t.Repo.GetProject(p.Id)!.IsDeleted);
        t.Repo.RestoreProject(p.Id);
        Assert.False(t.Repo.GetProject(p.Id)!.IsDeleted);

        var audit = t.Repo.GetAudit(p.Id);
        // The audit opens with the creation entry and closes with delete and restore. Properties
        // are logged by name, stages as 阶段:name and extra fields as 字段:name.
        Assert.Equal("(新建)", audit[0].Field);
        Assert.Equal(["(删除)", "(恢复)"], audit.TakeLast(2).Select(e => e.Field));
        Assert.Contains(audit, e => e is { Field: "Name", OldValue: "厨房", NewValue: "厨房台面" });
        Assert.Contains(audit, e => e is { Field: "阶段:加工", NewValue: "2026-11-01" });
        Assert.Contains(audit, e => e.Field == "字段:楼层");
        Assert.All(audit, e => Assert.Equal(("张三", "PC-1"), (e.UserName, e.Machine)));
        // A project that was never inserted cannot be updated.
        Assert.Throws<InvalidOperationException>(() => t.Repo.UpdateProject(new Project { Name = "无", FolderPath = t.Dir }));
        AuditContext.Current = null;
    }

    [Fact]
    public void StaleSave_WithCheckConflicts_NamesWhoChangedIt_AndLocalFileSavesAnyway()
    {
        using var t = new TempDb();
        var server = new SqliteOrderRepository(t.Db) { CheckConflicts = true };
        var p = t.AddProject("A");
        // Both copies are read at the same RowVersion before either one is saved.
        var mine = server.GetProject(p.Id)!;
        var theirs = server.GetProject(p.Id)!;
        AuditContext.Current = new("u2", "李四", "PC-2");
        theirs.Note = "他的";
        // The two saves made as 李四 move the stored RowVersion past the one mine holds.
        server.UpdateProject(theirs);
        theirs.Note = "他的第二次";
        server.UpdateProject(theirs);

        mine.Note = "我的";
        // The refused save names the project and the user 李四, and the stored note stays as his
        // second edit.
        var ex = Assert.Throws<ConcurrencyConflictException>(() => server.UpdateProject(mine));
        Assert.Equal(p.Id, ex.EntityId);
        Assert.Contains("李四", ex.Message);
        Assert.Equal("他的第二次", server.GetProject(p.Id)!.Note);
        // t.Repo does not check versions, so the same stale object is saved over it.
        t.Repo.UpdateProject(mine);
        Assert.Equal("我的", server.GetProject(p.Id)!.Note);
        AuditContext.Current = null;
    }

    [Fact]
    public void UpdateProject_PushesStagesToItsOnlyOrder_ButNotPastSeveralOrders()
    {
        using var t = new TempDb();
        var p = t.AddProject("A");
        var o = t.AddOrder(p);
        var edit = t.Repo.GetProject(p.Id)!;
        edit.Stages["下料"] = "2026-11-02";
        // With a single order, the project's stage date is copied onto that order and audited
        // there.
        t.Repo.UpdateProject(edit);
        Assert.Equal("2026-11-02", t.Repo.GetOrder(o.Id)!.Value.Order.Stages["下料"]);
        Assert.Contains(t.Repo.GetAudit(o.Id), e => e.Field == "阶段:下料");

        t.AddOrder(p);
        edit = t.Repo.GetProject(p.Id)!;
        edit.Stages["加工"] = "2026-11-03";
        // With two orders, the 加工 date set on the project is not kept, not even on the project.
        t.Repo.UpdateProject(edit);
        Assert.False(t.Repo.GetProject(p.Id)!.Stages.ContainsKey("加工"));
    }

    [Fact]
    public void Customers_SaveDeleteAndGetOrCreate()
    {
        using var t = new TempDb();
        var c = new Customer { Name = " 王先生 ", Phone = "138" };
        t.Repo.SaveCustomer(c);
        // The name is stored trimmed.
        Assert.Equal("王先生", c.Name);
        // A second customer with the same name is refused, and a blank name throws
        // ArgumentException.
        Assert.Throws<InvalidOperationException>(() => t.Repo.SaveCustomer(new Customer { Name = "王先生" }));
        Assert.Throws<ArgumentException>(() => t.Repo.SaveCustomer(new Customer { Name = "  " }));
        c.Address = "解放路1号";
        // The second save is an update, so RowVersion becomes 1 and the address change is audited.
        t.Repo.SaveCustomer(c);
        Assert.Equal(1, c.RowVersion);
        Assert.Contains(t.Repo.GetAudit(c.Id), e => e is { Field: "Address", NewValue: "解放路1号" });

        var p = t.AddProject("A", customerId: c.Id);
        // Listed projects carry the customer's name and phone.
        Assert.Equal(("王先生", "138"), (t.Repo.GetProjects()[0].CustomerName, t.Repo.GetProjects()[0].CustomerPhone));
        Assert.Equal(1, t.Repo.GetCustomers().Single().ProjectCount);
        // DeleteCustomer returns false while a live project refers to the customer, and true once
        // that project is deleted.
        Assert.False(t.Repo.DeleteCustomer(c.Id));
        t.Repo.DeleteProject(p.Id);
        Assert.True(t.Repo.DeleteCustomer(c.Id));
        Assert.Empty(t.Repo.GetCustomers());

        // The name is matched trimmed, so all three calls return one customer. 139 fills the empty
        // phone, and the blank phone in the third call leaves it in place.
        var x = t.Repo.GetOrCreateCustomer(" 赵 ", "");
        var y = t.Repo.GetOrCreateCustomer("赵", "139");
        var z = t.Repo.GetOrCreateCustomer("赵", " ");
        Assert.Equal([x.Id, x.Id], [y.Id, z.Id]);
        Assert.Equal(["139"], t.Repo.GetCustomers().Select(i => i.Customer.Phone));
        Assert.Throws<ArgumentException>(() => t.Repo.GetOrCreateCustomer(" ", "1"));
    }

    [Fact]
    public void Lists_SaveCleaned_AndRenamesFollowIntoProjectsOrdersAndPeople()
    {
        using var t = new TempDb();
        // Before a list is saved, the given default comes back. A saved empty list comes back
        // empty rather than replaced by the default.
        Assert.Equal(["默认"], t.Repo.GetList("Tags", ["默认"]));
        // Saved values are trimmed and de-duplicated, with blanks dropped, and the save leaves one
        // audit entry under the Tags key.
        t.Repo.SaveList("Tags", [" 加急", "加急", "", "返工"]);
        Assert.Equal(["加急", "返工"], t.Repo.GetList("Tags", ["默认"]));
        t.Repo.SaveList("Fields", []);
        Assert.Empty(t.Repo.GetList("Fields", ["默认"]));
        Assert.Single(t.Repo.GetAudit("Tags"));

        var p = t.AddProject("A");
        var o = new ProjectOrder { ProjectId = p.Id, Stages = { ["下料"] = "2026-11-01" }, StagePeople = { ["下料"] = ["老王"] }, StageNotes = { ["下料"] = "先切" } };
        t.Repo.InsertOrder(o, []);
        var edit = t.Repo.GetProject(p.Id)!;
        edit.Tags = "加急,返工";
        edit.Extra["楼层"] = "3";
        t.Repo.UpdateProject(edit);

        // Each rename follows into stored data: the tag inside the comma list, the stage key on
        // project and order along with the project's status, the person in the order's stage
        // people, and the project's extra field key.
        t.Repo.RenameListValue("Tags", "加急", "特急");
        t.Repo.RenameListValue("Statuses", "下料", "开料");
        t.Repo.RenameListValue("People", "老王", "王师傅");
        t.Repo.RenameListValue("ProjectFields", "楼层", "层");

        var back = t.Repo.GetProject(p.Id)!;
        Assert.Equal(("特急,返工", "开料", "3"), (back.Tags, back.Status, back.ExtraValue("层")));
        Assert.Equal(["开料"], back.Stages.Keys);
        var order = t.Repo.GetOrder(o.Id)!.Value.Order;
        Assert.Equal(["开料"], order.Stages.Keys);
        Assert.Equal(["王师傅"], order.PeopleOf("开料"));
        Assert.Equal("先切", order.NoteOf("开料"));
        // The people rename is audited on the order with the old and new names.
        Assert.Contains(t.Repo.GetAudit(o.Id), e => e is { Field: "人员:开料", OldValue: "老王", NewValue: "王师傅" });
    }
}
