/*
 * Contract that gives an implementation of the requested type.
 */
namespace ScrumForTeamSystem.EventService.Infrastructure.Interfaces
{
    public interface IDependencyResolver
    {
        T GetImplementationOf<T>();
    }
}
