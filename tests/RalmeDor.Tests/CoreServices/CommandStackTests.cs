using Xunit;
using RalmeDor.Core.Infrastructure;
using RalmeDor.Core.Infrastructure.Commands;

namespace RalmeDor.Tests.CoreServices;

public class CommandStackTests
{
    /// <summary>
    /// Undo removes the first matching value, so the tests append distinct values.
    /// </summary>
    private sealed class AppendCommand : ICommand
    {
        private readonly List<string> _target;
        private readonly string _value;

        public AppendCommand(List<string> target, string value)
        {
            _target = target;
            _value = value;
            Context = new EngineCommandContext(Guid.NewGuid(), "Test");
        }

        public string Name => "Append " + _value;
        public EngineCommandContext Context { get; }
        public void Execute() => _target.Add(_value);
        public void Undo() => _target.Remove(_value);
    }

    [Fact]
    public void UndoAndRedoWalkTheHistory()
    {
        var items = new List<string>();
        var stack = new CommandStack();
        stack.ExecuteCommand(new AppendCommand(items, "a"));
        // The composite is one history entry: one Undo removes both "b" and "c".
        stack.ExecuteCommand(new CompositeCommand(new ICommand[] { new AppendCommand(items, "b"), new AppendCommand(items, "c") }, "b+c"));
        Assert.Equal(new[] { "a", "b", "c" }, items);

        Assert.True(stack.Undo());
        Assert.Equal(new[] { "a" }, items);
        // The tuple is the count of undoable entries followed by the count of redoable ones.
        Assert.Equal((1, 1), stack.GetStateInfo());

        Assert.True(stack.Redo());
        Assert.Equal(new[] { "a", "b", "c" }, items);
        Assert.Equal((2, 0), stack.GetStateInfo());
    }

    private sealed class FailingCommand : ICommand
    {
        public string Name => "Fail";
        public EngineCommandContext Context { get; } = new(Guid.NewGuid(), "Test");
        public void Execute() => throw new InvalidOperationException("fail");
        public void Undo() { }
    }

    [Fact]
    public void CompositeWithFailingChildRollsBackAndIsNotRecorded()
    {
        var items = new List<string>();
        var stack = new CommandStack();

        // The failing child's exception propagates, the "a" already applied is undone, and nothing
        // enters the history.
        Assert.Throws<InvalidOperationException>(() =>
            stack.ExecuteCommand(new CompositeCommand(new ICommand[] { new AppendCommand(items, "a"), new FailingCommand() }, "a+fail")));

        Assert.Empty(items);
        Assert.Equal((0, 0), stack.GetStateInfo());
    }

    [Fact]
    public void NewCommandClearsRedoAndEmptyStackRefuses()
    {
        var items = new List<string>();
        var stack = new CommandStack();
        // Undo on an empty history returns false rather than throwing.
        Assert.False(stack.Undo());

        stack.ExecuteCommand(new AppendCommand(items, "a"));
        stack.Undo();
        // Executing after an undo discards the redo entry, so "a" cannot come back.
        stack.ExecuteCommand(new AppendCommand(items, "b"));

        Assert.False(stack.Redo());
        Assert.Equal(new[] { "b" }, items);
        Assert.Equal((1, 0), stack.GetStateInfo());
    }
}
