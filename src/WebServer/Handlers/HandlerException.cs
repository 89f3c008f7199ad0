/*
 * Exceptions that carry an HTTP status and an error code, and an MVC filter that turns them into
 * JSON error responses.
 */
using System;
using System.Net;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

using GALLANIX.WebServer.Services;

namespace GALLANIX.WebServer.Handlers
{
    public enum HandlerError { Handler }

    public class HandlerException : Exception
    {
        public HttpStatusCode StatusCode { get; }

        public int ErrorCode { get; }

        public HandlerException(HttpStatusCode statusCode, string message) : base(message)
        {
            StatusCode = statusCode;
            // Here the error code is the numeric status, so NotFound gives 404.
            ErrorCode = (int)statusCode;
        }

        public HandlerException(HandlerError error, int errorCode, string message, Exception inner) : base(message, inner)
        {
            // This form always answers 500 and keeps the caller's error code.
            StatusCode = HttpStatusCode.InternalServerError;
            ErrorCode = errorCode;
        }
    }

    public class ParameterException : HandlerException
    {
        public ParameterException(string message) : base(HttpStatusCode.BadRequest, message)
        {
        }
    }

    // Answers a HandlerException with its status and a body { errorCode, errorMessage }.
    public class HandlerExceptionFilter : IExceptionFilter
    {
        public void OnException(ExceptionContext context)
        {
            // Other exceptions are left to the rest of the pipeline. The status comes from the
            // exception, so a ParameterException answers 400.
            if (!(context.Exception is HandlerException exception)) return;
            Logger.Write(Severity.Warning, exception.Message);
            context.Result = new ObjectResult(new { errorCode = exception.ErrorCode, errorMessage = exception.Message }) { StatusCode = (int)exception.StatusCode };
        }
    }
}
