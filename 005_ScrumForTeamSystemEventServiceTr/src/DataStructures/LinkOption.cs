/*
 * Chooses whether a rule reads values from the target item itself or a linked item.
 */
namespace ScrumForTeamSystem.EventService.TransitionService.DataStructures
{
    public enum LinkOption
    {
        LinkedItem,

        Self
    }
}
