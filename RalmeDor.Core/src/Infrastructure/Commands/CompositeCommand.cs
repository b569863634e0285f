/*
 * Runs a list of child commands as one undoable unit. Execute runs the children in list order. If
 * one of them throws, the children that already finished are undone in reverse order and the
 * exception is rethrown. Undo reverts every child from last to first. The _executed flag makes a
 * second Execute without an Undo in between, or an Undo without an Execute, log a warning and do
 * nothing.
 */
namespace RalmeDor.Core.Infrastructure.Commands
{
    using System;
    using System.Collections.Generic;

    public sealed class CompositeCommand : ICommand
    {
        /// <summary>
        /// The children are copied from the constructor argument, so later changes to the caller's
        /// sequence do not change which children run or their order.
        /// </summary>
        private readonly List<ICommand> _commands;
        private readonly string _name;
        private bool _executed;

        public string Name => _name;
        public EngineCommandContext Context { get; }

        public CompositeCommand(IEnumerable<ICommand> commands, string name, string source = "System", string detail = "")
        {
            _commands = new List<ICommand>(commands);
            _name = name;
            // The composite targets the first child's card, and with no children the target is
            // null. For example, with [create, replace] the target is the id of the card that the
            // create command will make.
            Context = _commands.Count > 0
                ? new EngineCommandContext(_commands[0].Context.TargetCardId, source, detail)
                : new EngineCommandContext(null, source, detail);
        }

        public void Execute()
        {
            EngineLog.SetComponent("CompositeCommand");

            if (_executed)
            {
                EngineLog.Warn("Execute called but composite command already executed", ("Name", _name));
                return;
            }

            // done counts the children that returned from Execute. On failure only children 0 to
            // done-1 are undone, so the child that threw is not undone.
            int done = 0;
            try
            {
                // A child that throws stops the remaining children; the ones already run are
                // rolled back in reverse and the failure is passed on to the caller.
                EngineLog.Info($"Executing CompositeCommand: {_name}", ("CommandCount", _commands.Count));

                foreach (var cmd in _commands)
                {
                    cmd.Execute();
                    done++;
                }

                // This is set only after every child has returned, so a failed run leaves the
                // composite unexecuted and a later Undo only warns.
                _executed = true;
                EngineLog.Info("CompositeCommand executed successfully", ("Name", _name));
            }
            catch (Exception ex)
            {
                EngineLog.Error("CompositeCommand execution failed", ("Exception", ex.Message), ("Name", _name));
                // Example: with three children where the third throws, done is 2, so child 1 and
                // then child 0 are undone.
                for (int i = done - 1; i >= 0; i--)
                {
                    _commands[i].Undo();
                }
                throw;
            }
        }

        public void Undo()
        {
            EngineLog.SetComponent("CompositeCommand");

            if (!_executed)
            {
                EngineLog.Warn("Undo called but composite command was never executed", ("Name", _name));
                return;
            }

            try
            {
                EngineLog.Info($"Undo CompositeCommand: {_name} → Reverting {_commands.Count} commands in reverse order");

                for (int i = _commands.Count - 1; i >= 0; i--)
                {
                    _commands[i].Undo();
                }

                // If a child's Undo throws, the earlier children are not undone, the error is only
                // logged, and _executed stays true.
                _executed = false;
                EngineLog.Info("CompositeCommand undo completed", ("Name", _name));
            }
            catch (Exception ex)
            {
                EngineLog.Error("CompositeCommand undo failed", ("Exception", ex.Message), ("Name", _name));
            }
        }
    }
}
