/*
 * Defines a GigE command node that can be executed and polled for completion.
 */
namespace Selmetra.Thermography.GigE
{
    public interface ICommandNode
    {
        void Execute();

        bool IsDone();
    }
}
