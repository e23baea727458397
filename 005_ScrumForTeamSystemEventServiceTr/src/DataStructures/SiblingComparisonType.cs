/*
 * Chooses whether every linked sibling, or at least one, must match a condition.
 */
namespace ScrumForTeamSystem.EventService.TransitionService.DataStructures
{
    public enum SiblingComparisonType
    {
        All,

        Any
    }
}
