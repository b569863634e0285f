/*
 * Describes a named, reversible engine operation: Execute applies it and Undo reverts it.
 */
using RalmeDor.Core.Obdemex.Models;

namespace RalmeDor.Core.Infrastructure
{
    public interface ICommand
    {
        string Name { get; }
        EngineCommandContext Context { get; }
        void Execute();
        void Undo();
    }
}
