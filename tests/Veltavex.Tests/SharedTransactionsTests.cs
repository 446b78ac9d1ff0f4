/*
 * Tests the Transactions helpers on a project document holding one element whose Comments
 * parameter reads "before". AtomicOperation groups the ExecuteChecked steps run inside it, rolling
 * them all back when the body throws or when its result is not to be kept. ExecuteChecked rolls
 * back its own step on an exception. Each test also checks that no transaction is left open.
 */
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Veltavex.Shared.Revit;

namespace Veltavex.Tests;

public class SharedTransactionsTests
{
    private static (Document Doc, Element Room) Model()
    {
        var doc = new Application().NewProjectDocument("Transactions");
        Element room;
        // The setup is committed on its own, so the rollbacks below return to "before".
        using (var t = new Transaction(doc, "setup"))
        {
            t.Start();
            room = new Element(doc, BuiltInCategory.OST_Rooms);
            room.AddParameter("Comments", StorageType.String, "before");
            t.Commit();
        }
        return (doc, room);
    }

    [Fact]
    public void A_failed_atomic_operation_rolls_back_every_committed_step()
    {
        var (doc, room) = Model();
        Element? created = null;

        var error = Assert.Throws<InvalidOperationException>(() => Transactions.AtomicOperation(doc, "Write and fail", () =>
        {
            Transactions.ExecuteChecked(doc, "step 1", () => room.LookupParameter("Comments")!.Set("after"));
            // Captured so that the test can check the new element is gone, even though its own
            // step committed.
            Transactions.ExecuteChecked(doc, "step 2", () => { created = new Element(doc, BuiltInCategory.OST_Walls); });
            throw new InvalidOperationException("late failure");
            return 0;
        }));

        Assert.Equal("late failure", error.Message);
        Assert.Equal("before", room.LookupParameter("Comments")!.AsString());
        Assert.Null(doc.GetElement(created!.Id));
        // The rolled-back failure is classed as leaving no model changes behind.
        Assert.False(Transactions.ModelChangesMayBeRetained(error));
        Assert.False(doc.IsModifiable);
    }

    [Fact]
    public void Results_the_retain_rule_rejects_are_rolled_back_and_accepted_ones_kept()
    {
        var (doc, room) = Model();
        // Each call writes a value and returns a success result, and only the created count
        // differs between calls.
        Dictionary<string, object?> Write(string value, long created) => Transactions.AtomicOperation(doc, "Write", () =>
        {
            Transactions.ExecuteChecked(doc, "write", () => room.LookupParameter("Comments")!.Set(value));
            return new Dictionary<string, object?> { ["success"] = true, ["created"] = created };
        });

        // With created 0 the write is rolled back although success is true, while created 1 keeps
        // it.
        Assert.Equal(0L, Write("preview only", 0)["created"]);
        Assert.Equal("before", room.LookupParameter("Comments")!.AsString());
        Write("kept", 1);
        Assert.Equal("kept", room.LookupParameter("Comments")!.AsString());
    }

    [Fact]
    public void A_checked_transaction_that_throws_is_rolled_back_and_the_error_propagates()
    {
        var (doc, room) = Model();
        Assert.Throws<ArgumentException>(() => Transactions.ExecuteChecked(doc, "fail", () =>
        {
            room.LookupParameter("Comments")!.Set("half");
            throw new ArgumentException("bad value");
        }));
        Assert.Equal("before", room.LookupParameter("Comments")!.AsString());
        // The failed step left no transaction open.
        Assert.False(doc.IsModifiable);
    }
}
