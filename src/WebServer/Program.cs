/*
 * Sets up controllers with the exception filter and JSON options. It shares one CommServe between
 * the static QAPI handler and the Job Manager database service, then serves requests.
 */
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

using GALLANIX.WebServer.Handlers;
using GALLANIX.WebServer.Services;
using Stubs;

var builder = WebApplication.CreateBuilder(args);

builder.Services.AddControllers(options =>
{
    options.Filters.Add<HandlerExceptionFilter>();
    // An empty body binds as null rather than failing model validation.
    options.AllowEmptyInputInBodyModelBinding = true;
}).AddJsonOptions(options =>
{
    // A null policy keeps property names exactly as declared.
    options.JsonSerializerOptions.PropertyNamingPolicy = null;
    options.JsonSerializerOptions.Converters.Add(new JsonStringEnumConverter());
    options.JsonSerializerOptions.Converters.Add(new NameValueCollectionConverter());
});
builder.Services.AddHttpContextAccessor();

// One CommServe stand-in, behind the QAPI handler and the Job Manager's database.
var commServe = new CommServe();
CVWebHandlerQAPI.CommServe = commServe;
builder.Services.AddSingleton<IJobManagerDbContext>(new JobManagerDbContext(commServe));

var app = builder.Build();
app.MapControllers();
app.Run();
