/*
 * Contract for a target that tries to save, reporting success as a bool.
 */
namespace RalmeDor.App.QoL.Actions;

internal interface IQoLSaveTargetV1
{
    System.Threading.Tasks.Task<bool> TrySaveAsync(string source);
}
