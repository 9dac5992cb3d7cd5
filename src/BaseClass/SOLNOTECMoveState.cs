/*
 * Move states of a tri-state device; interrupted means it stopped between ends.
 */
namespace SOLNOTEC.BaseClass
{
    public enum SOLNOTECMoveState
    {
        closed,
        open,
        interrupted
    }
}
