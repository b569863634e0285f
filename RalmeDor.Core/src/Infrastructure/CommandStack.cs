namespace RalmeDor.Core.Infrastructure
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Undo/redo history of executed commands. A new command clears the redo history.
    /// </summary>
    public sealed class CommandStack
    {
        private readonly Stack<ICommand> _undo = new();
        private readonly Stack<ICommand> _redo = new();
        private readonly object _sync = new();

        public void ExecuteCommand(ICommand command)
        {
            if (command == null) throw new ArgumentNullException(nameof(command));

            // A command that throws is not recorded, so undo never reverts a change that did not happen.
            command.Execute();
            lock (_sync)
            {
                _undo.Push(command);
                _redo.Clear();
            }
            EngineLog.SetComponent("CommandStack");
            EngineLog.Debug($"Executed {command.Name}", ("Context", command.Context?.ToString() ?? string.Empty));
        }

        public bool Undo()
        {
            ICommand command;
            lock (_sync)
            {
                if (_undo.Count == 0) return false;
                command = _undo.Pop();
            }
            command.Undo();
            lock (_sync) { _redo.Push(command); }
            EngineLog.SetComponent("CommandStack");
            EngineLog.Debug($"Undo {command.Name}");
            return true;
        }

        public bool Redo()
        {
            ICommand command;
            lock (_sync)
            {
                if (_redo.Count == 0) return false;
                command = _redo.Pop();
            }
            command.Execute();
            lock (_sync) { _undo.Push(command); }
            EngineLog.SetComponent("CommandStack");
            EngineLog.Debug($"Redo {command.Name}");
            return true;
        }

        public (int UndoDepth, int RedoDepth) GetStateInfo()
        {
            lock (_sync) { return (_undo.Count, _redo.Count); }
        }
    }

    /// <summary>
    /// The command stack shared by the canvas and the editors.
    /// </summary>
    public static class CommandStackProvider
    {
        private static readonly CommandStack Shared = new();

        public static CommandStack Get() => Shared;
    }
}
