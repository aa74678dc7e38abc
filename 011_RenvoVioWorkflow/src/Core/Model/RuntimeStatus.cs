/*
 * Runtime states stored in one byte; the binary literals give Alive 0 through Terminated 4, and
 * Single 100.
 */
namespace RenvoVio.Workflow.Core.Model
{
    public enum RuntimeStatus : byte
    {
        Alive = 0b0000,

        Restore = 0b0001,
        SelfRestore = 0b0010,
        Dead = 0b0011,
        Terminated = 0b0100,
        Single = 0b1100100,
    }
}
