// Stand-in for EmbedIO (embedded web server): Web API controllers routed by RouteAttribute.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using EmbedIO.Routing;

namespace EmbedIO.Routing
{
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class RouteAttribute : Attribute
    {
        public RouteAttribute(HttpVerbs verb, string route)
        {
            Verb = verb;
            Route = route;
        }

        public HttpVerbs Verb { get; }

        public string Route { get; }
    }
}

namespace EmbedIO.WebApi
{
    public abstract class WebApiController
    {
        internal IHttpContext Context;

        protected IHttpContext HttpContext => Context;
    }

    public class WebApiModule : IRequestModule
    {
        sealed class Entry
        {
            public HttpVerbs Verb;
            public string Route;
            public MethodInfo Method;
            public Func<WebApiController> Factory;
        }

        readonly string baseRoute;
        readonly List<Entry> entries = new List<Entry>();

        internal WebApiModule(string baseRoute)
        {
            this.baseRoute = baseRoute;
        }

        // Each public instance method with a [Route] becomes an endpoint; a new controller is made per request.
        public WebApiModule RegisterController<TController>(Func<TController> factory)
            where TController : WebApiController
        {
            foreach (var method in typeof(TController).GetMethods(BindingFlags.Public | BindingFlags.Instance))
            {
                foreach (var route in method.GetCustomAttributes<RouteAttribute>())
                {
                    entries.Add(new Entry { Verb = route.Verb, Route = route.Route, Method = method, Factory = () => factory() });
                }
            }
            return this;
        }

        async Task<bool> IRequestModule.HandleAsync(ListenerHttpContext context)
        {
            if (!context.IsUnder(baseRoute, out string rest))
            {
                return false;
            }
            foreach (var entry in entries)
            {
                if (entry.Route == rest
                    && (entry.Verb == HttpVerbs.Any
                        || string.Equals(entry.Verb.ToString(), context.Request.HttpMethod, StringComparison.OrdinalIgnoreCase)))
                {
                    var controller = entry.Factory();
                    controller.Context = context;
                    object result;
                    try
                    {
                        result = entry.Method.Invoke(controller, null);
                    }
                    catch (TargetInvocationException e)
                    {
                        throw e.InnerException;
                    }
                    // The method's return value, and a task's result, are dropped here, whereas
                    // EmbedIO serializes a controller's result into the response as JSON.
                    if (result is Task task)
                    {
                        await task.ConfigureAwait(false);
                    }
                    return true;
                }
            }
            return false;
        }
    }
}
