/*
 * Contract for a cache of typed items kept under string ids, which also raises messages as a
 * producer.
 */
using System;

namespace ScrumForTeamSystem.EventService.Infrastructure.Interfaces
{
    public interface ICachingService : IMessageProducer
    {
        void CacheObject<T>(string cacheId, T item);

        bool ContainsKey(string cacheId);

        T GetCachedItem<T>(string cacheId);

        bool IsTypeOf(string cacheId, Type type);
    }
}
