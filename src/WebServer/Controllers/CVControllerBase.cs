/*
 * Base class for API controllers. Each instance captures the current request's session when it is
 * built. Its helpers turn named request values into typed ones, logging a warning and falling back
 * to the default when a value is missing or will not convert.
 */
using System;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;

using GALLANIX.WebServer.Handlers;
using GALLANIX.WebServer.Services;

namespace GALLANIX.WebServer.Controllers
{
    public abstract class CVControllerBase : ControllerBase
    {
        protected WebSessionInfo WebSessionInfo { get; }

        protected CVControllerBase(IServiceProvider provider)
        {
            // The session is read once, at construction. A null request context still gives an
            // empty session.
            WebSessionInfo = new WebSessionInfo(provider.GetRequiredService<IHttpContextAccessor>().HttpContext);
        }

        // A route value, else a query string parameter.
        protected T GetConvertParameter<T>(string name, T defaultValue = default)
        {
            return GetConvertParameter(name, WebSessionInfo.Parameters[name], defaultValue, "GetConvertParameter");
        }

        protected T GetConvertParameter<T>(string name, string text, T defaultValue, string functionName)
        {
            if (text == null) return defaultValue;
            if (CVWebUtil.TryConvert(text, typeof(T), out object value)) return (T)value;
            Logger.Write(Severity.Warning, $"Parameter [{name}] value [{text}] is not a {typeof(T).Name}.", functionName, 0);
            return defaultValue;
        }

        protected T GetConvertHeaderValue<T>(string name, T defaultValue, string functionName)
        {
            // A header that is absent casts to null, so the default is returned.
            return GetConvertParameter(name, (string)Request.Headers[name], defaultValue, functionName);
        }
    }
}
