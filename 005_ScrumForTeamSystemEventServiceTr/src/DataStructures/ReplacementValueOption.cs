/*
 * Chooses whether a replacement writes its stored value literally or evaluates it as an
 * expression.
 */
namespace ScrumForTeamSystem.EventService.TransitionService.DataStructures
{
    public enum ReplacementValueOption
    {
        Specified,

        Expression
    }
}
