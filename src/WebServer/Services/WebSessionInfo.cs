/*
 * Built once per request context. With a null context it has no user, locale 0 and no parameters.
 */
using System;
using System.Collections.Specialized;
using System.Globalization;
using System.Security.Claims;
using Microsoft.AspNetCore.Http;

namespace GALLANIX.WebServer.Services
{
    // The session of the current request: the signed-in user, the locale, and the route and query parameters.
    public class WebSessionInfo
    {
        private readonly ClaimsPrincipal user;

        public uint LocaleId { get; }

        public NameValueCollection Parameters { get; } = new NameValueCollection();

        public WebSessionInfo(HttpContext context)
        {
            user = context?.User;
            // A missing or non-numeric LocaleId header leaves 0.
            uint.TryParse(context?.Request.Headers["LocaleId"], out uint localeId);
            LocaleId = localeId;
            if (context == null) return;
            foreach (var query in context.Request.Query) Parameters[query.Key] = query.Value;
            // Route values are written after query values, so a route value replaces a query value
            // of the same name. A repeated query key arrives as its values joined by commas.
            foreach (var route in context.Request.RouteValues) Parameters[route.Key] = Convert.ToString(route.Value, CultureInfo.InvariantCulture);
        }

        public void GetLoggedInUserInfo(out string userGuid, out int userId, out string userName)
        {
            // Missing claims give an empty guid, user id 0 and a possibly null name; the Guid
            // overload turns an empty or unparsable guid into Guid.Empty.
            userGuid = user?.FindFirst(ClaimTypes.Sid)?.Value ?? string.Empty;
            int.TryParse(user?.FindFirst(ClaimTypes.NameIdentifier)?.Value, out userId);
            userName = user?.Identity?.Name;
        }

        public void GetLoggedInUserInfo(out Guid userGuid, out int userId, out string userName)
        {
            GetLoggedInUserInfo(out string guid, out userId, out userName);
            Guid.TryParse(guid, out userGuid);
        }
    }
}
