/*
 * The assembly attributes register two address engines with priorities 0 and 1, JSON type names
 * for two address helper types, and one searchable native place type; this file also defines those
 * attribute types. Engine is a composite singleton. AddEngine collects the engines' singleton
 * instances, and each query asks them in ascending priority, stopping at the first OK result with
 * a non-empty suggestion list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using CalveVia.Client.Common;
using CalveVia.Client.Models.Order;

[assembly: CalveVia.Client.Geo.EnginePriority(0, typeof(CalveVia.Client.Geo.CalveVia.Engine))]
[assembly: CalveVia.Client.Geo.EnginePriority(1, typeof(CalveVia.Client.Geo.GooglePlaces.WebEngine))]
[assembly: CalveVia.Client.Geo.NativePlaceJsonConvertable(CalveVia.Client.Geo.CalveVia.AddressHelper.TypeStringName, typeof(CalveVia.Client.Geo.CalveVia.AddressHelper))]
[assembly: CalveVia.Client.Geo.NativePlaceJsonConvertable(CalveVia.Client.Geo.AddressHelper.TypeStringName, typeof(CalveVia.Client.Geo.AddressHelper))]
[assembly: CalveVia.Client.Geo.NativePlaceSearchable(typeof(CalveVia.Client.Geo.IAddressHelper), true)]

namespace CalveVia.Client.Geo
{
    public class Engine : SingletonContainer<Engine>, IEngine
    {
        private readonly List<(int Priority, IEngine Engine)> engines = new List<(int, IEngine)>();

        public void AddEngine(int priority, Type implementor)
        {
            // Reads the public static Instance property, including one inherited from a base class
            // (FlattenHierarchy). A type without that property, a value that is not an IEngine, or
            // an instance already added is ignored.
            var instance = implementor.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy)?.GetValue(null) as IEngine;
            if (instance != null && !engines.Any(x => x.Engine == instance))
                engines.Add((priority, instance));
        }

        public Task<EngineSuggestionListAsyncResult> GetSuggestionListFromPositionAsync(ILocationPosition position, CancellationToken? token = null)
            => query(engine => engine.GetSuggestionListFromPositionAsync(position, token));

        public Task<EngineSuggestionListAsyncResult> GetAutocompleteSuggestionListAsync(string text, Point parentPoint, ILocationPosition orderLocation, CancellationToken? token)
            => query(engine => engine.GetAutocompleteSuggestionListAsync(text, parentPoint, orderLocation, token));

        private async Task<EngineSuggestionListAsyncResult> query(Func<IEngine, Task<EngineSuggestionListAsyncResult>> request)
        {
            EngineSuggestionListAsyncResult firstResult = null;
            // OrderBy is stable, so engines with equal priority are asked in the order they were
            // added.
            foreach (var engine in engines.OrderBy(x => x.Priority).Select(x => x.Engine))
            {
                var task = request(engine);
                // A null task counts as a null result, and the next engine is tried.
                var result = task == null ? null : await task;
                if (result != null && result.IsOk && result.SuggestionList != null && result.SuggestionList.Any())
                    return result;
                // Keeps the first non-null answer, whether OK or not, so if no engine gives
                // suggestions the caller sees the highest-priority response. For example, if
                // engine 0 answers OK with an empty list and engine 1 returns an error, engine 0's
                // empty result is returned.
                firstResult = firstResult ?? result;
            }
            // With no engines registered, or only null answers, an empty success is returned.
            return firstResult ?? AsyncResult.CreateSuccess<EngineSuggestionListAsyncResult>();
        }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public class EnginePriorityAttribute : Attribute
    {
        public EnginePriorityAttribute(int priority, Type implementor)
        {
            Priority = priority;
            Implementor = implementor;
        }

        public int Priority { get; }

        public Type Implementor { get; }
    }

    public class NativePlaceJsonConvertableAttribute : JsonConvertableAttribute
    {
        public NativePlaceJsonConvertableAttribute(string typeNameString, Type implementor) : base(typeNameString, implementor) { }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public class NativePlaceSearchableAttribute : Attribute
    {
        public NativePlaceSearchableAttribute(Type implementor, bool isSingle)
        {
            Implementor = implementor;
            IsSingle = isSingle;
        }

        public Type Implementor { get; }

        public bool IsSingle { get; }
    }
}
