using ScrumForTeamSystem.EventService.Infrastructure.Interfaces;

namespace ScrumForTeamSystem.EventService.Services
{
    /// <summary>
    /// Resolver for services
    /// </summary>
    public static class DependencyResolver
    {
        /// <summary>
        /// Created lazily on first access and replaceable through the setter, which allows a
        /// different resolver to be substituted.
        /// </summary>
        static IDependencyResolver instance;

        /// <summary>
        /// Gets the instance of the resolver necessary for the concrete type
        /// </summary>
        public static IDependencyResolver Instance
        {
            get
            {
                // Not synchronised, so simultaneous first reads can each create a resolver and the
                // last assignment wins.
                var resolver = instance ?? (instance = new CustomDependencyResolver());
                return resolver;
            }
            set { instance = value; }
        }

        /// <summary>
        /// Gets the service implementation for the specified generic type.
        /// </summary>
        /// <typeparam name="T">The interface type</typeparam>
        /// <returns>The concrete type</returns>
        public static T GetImplementation<T>()
        {
            // The first call triggers SetUp on the default resolver, which creates all services
            // and loads the plug-ins.
            return Instance.GetImplementationOf<T>();
        }
    }
}
