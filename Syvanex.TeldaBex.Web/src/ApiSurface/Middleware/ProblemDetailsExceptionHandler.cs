/*
 * Turns exceptions thrown while handling a request into problem responses. TryHandleAsync first
 * picks a status, title and detail from the exception's type. It then logs the outcome, adds the
 * request path and trace identifier, sets the response status and hands the body to the problem
 * details service. For database write failures, DescribeDbUpdate chooses a fixed message from the
 * PostgreSQL SQL state.
 */
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Services;

namespace Syvanex.TeldaBex.Web.ApiSurface.Middleware;

/// <summary>
/// Maps engine-library validation/conflict exceptions to RFC 9457 ProblemDetails.
/// Anything not mapped is returned as a generic 500.
/// </summary>
public sealed class ProblemDetailsExceptionHandler : IExceptionHandler
{
    private readonly IProblemDetailsService _problemDetailsService;
    private readonly ILogger<ProblemDetailsExceptionHandler> _logger;

    public ProblemDetailsExceptionHandler(IProblemDetailsService problemDetailsService,
        ILogger<ProblemDetailsExceptionHandler> logger)
    {
        _problemDetailsService = problemDetailsService;
        _logger = logger;
    }

    public async ValueTask<bool> TryHandleAsync(HttpContext httpContext, Exception exception,
        CancellationToken cancellationToken)
    {
        // Arms are tested from top to bottom and the first matching type wins, so a derived type
        // shares its base type's arm. For example, an ArgumentNullException or
        // ArgumentOutOfRangeException reaches the ArgumentException arm and returns 400. A type
        // that must map differently from its base has to sit above the base's arm. Unmatched
        // exceptions give null, which selects the 500 branch below.
        ProblemDetails? problem = exception switch
        {
            EnrollmentValidationException ex => new ProblemDetails
            {
                Status = StatusCodes.Status400BadRequest,
                Type = "https://teldabex/errors/enrollment-validation",
                Title = "Enrollment validation failed",
                Detail = ex.Message
            },
            CsrValidationException ex => new ProblemDetails
            {
                Status = StatusCodes.Status400BadRequest,
                Type = "https://teldabex/errors/csr-validation",
                Title = "CSR validation failed",
                Detail = ex.Message,
                Extensions = { ["errors"] = ex.Errors }
            },
            LicenseCapExceededException ex => new ProblemDetails
            {
                Status = StatusCodes.Status402PaymentRequired,
                Title = "License limit reached",
                Detail = ex.Message
            },
            CaOperationException ex => new ProblemDetails
            {
                Status = StatusCodes.Status400BadRequest,
                Type = "https://teldabex/errors/ca-operation",
                Title = "CA operation failed",
                Detail = ex.Message
            },
            KeyNotFoundException ex => new ProblemDetails
            {
                Status = StatusCodes.Status404NotFound,
                Type = "https://teldabex/errors/not-found",
                Title = "Resource not found",
                Detail = ex.Message
            },
            UnauthorizedAccessException ex => new ProblemDetails
            {
                Status = StatusCodes.Status403Forbidden,
                Type = "https://teldabex/errors/forbidden",
                Title = "Forbidden",
                Detail = ex.Message
            },
            InvalidOperationException ex => new ProblemDetails
            {
                Status = StatusCodes.Status409Conflict,
                Type = "https://teldabex/errors/conflict",
                Title = "Conflict",
                Detail = ex.Message
            },
            ArgumentException ex => new ProblemDetails
            {
                Status = StatusCodes.Status400BadRequest,
                Type = "https://teldabex/errors/bad-request",
                Title = "Bad request",
                Detail = ex.Message
            },
            // Database constraint violations must not leak SQL state or Npgsql internals; they are
            // reported as 400 with an operator-readable message.
            DbUpdateException ex => new ProblemDetails
            {
                Status = StatusCodes.Status400BadRequest,
                Type = "https://teldabex/errors/invalid-value",
                Title = "Value rejected by the database",
                Detail = DescribeDbUpdate(ex)
            },
            _ => null
        };

        // Rejected database writes are logged at Warning.
        if (exception is DbUpdateException)
        {
            _logger.LogWarning(exception, "Database rejected a write at {Path}", httpContext.Request.Path);
        }

        if (problem is null)
        {
            // Only unmatched exceptions are logged at Error level. Their message is replaced with
            // a fixed detail, so internal exception text is not returned to the client.
            _logger.LogError(exception, "Unhandled exception at {Path}", httpContext.Request.Path);
            problem = new ProblemDetails
            {
                Status = StatusCodes.Status500InternalServerError,
                Type = "https://teldabex/errors/internal",
                Title = "Internal server error",
                Detail = "An unexpected error occurred. The error has been logged."
            };
        }
        else
        {
            // Mapped exceptions are expected outcomes, so they are logged at Information with the
            // exception type name and the chosen status, for example KeyNotFoundException as HTTP
            // 404.
            _logger.LogInformation(exception, "Handled {ExceptionType} as HTTP {Status} at {Path}",
                exception.GetType().Name, problem.Status, httpContext.Request.Path);
        }

        // Instance and traceId are added after the switch, so every response, mapped or fallback,
        // can be matched to the server log entry for the same request.
        problem.Instance = httpContext.Request.Path;
        problem.Extensions["traceId"] = httpContext.TraceIdentifier;
        // Every arm sets Status, so the 500 fallback applies only to a problem without one. The
        // status is set before the body is written.
        httpContext.Response.StatusCode = problem.Status ?? StatusCodes.Status500InternalServerError;

        // The result of TryWriteAsync is returned unchanged. True marks the exception as handled;
        // false lets the exception handling middleware try other handlers or its default response.
        return await _problemDetailsService.TryWriteAsync(new ProblemDetailsContext
        {
            HttpContext = httpContext,
            ProblemDetails = problem,
            Exception = exception
        });
    }

    /// <summary>
    /// Turns a database constraint violation into an operator-readable message — never the raw Npgsql text.
    /// </summary>
    private static string DescribeDbUpdate(DbUpdateException ex)
    {
        // Only a PostgresException as the direct inner exception yields a SQL state. Any other
        // inner exception, or none, gives null and the generic default message. For example,
        // SqlState 23505 returns the uniqueness message.
        string? sqlState = ex.InnerException is PostgresException pg ? pg.SqlState : null;
        return sqlState switch
        {
            "22001" => "One of the values is too long for the field it was entered in. Shorten it and try again.",
            "23505" => "A record with that value already exists. Names and identifiers must be unique.",
            "23503" => "That change references something that no longer exists. Reload the page and try again.",
            "23502" => "A required value was missing.",
            "23514" => "One of the values is outside the range this field allows.",
            _ => "The database rejected this value. Check the lengths and formats of the fields and try again."
        };
    }
}
