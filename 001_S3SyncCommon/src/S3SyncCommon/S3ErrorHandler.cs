using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Amazon.S3;
using Amazon.S3.Transfer;

namespace S3SyncCommon
{
    /// <summary>
    /// Provides centralized error handling for S3 operations to ensure consistent handling
    /// of various error conditions that can occur during S3 operations.
    /// </summary>
    public static class S3ErrorHandler
    {
        /// <summary>
        /// Executes an S3 operation with standardized error handling
        /// </summary>
        /// <param name="operation">The S3 operation to execute</param>
        /// <param name="operationName">A descriptive name for the operation (for logging)</param>
        /// <param name="logger">Logger to use for error reporting</param>
        /// <returns>True if operation succeeded, false if it failed</returns>
        public static async Task<bool> TryS3Operation(
            Func<Task> operation,
            string operationName,
            ILogger logger)
        {
            // Every exception is swallowed and reported only as false. Callers cannot tell which
            // failure happened and must not expect a rethrow.
            try
            {
                await operation();
                return true;
            }
            catch (OperationCanceledException)
            {
                // TaskCanceledException derives from OperationCanceledException, so any task
                // cancellation ends up here, not only the caller's. The caller continues unless it
                // checks its own token.
                logger.LogWarning($"{operationName} was cancelled");
                return false;
            }
            catch (AmazonS3Exception ex) when (ex.StatusCode == HttpStatusCode.NotFound)
            {
                // The filtered catches must stay before the general AmazonS3Exception catch. These
                // log without the exception object, so no stack trace is recorded.
                logger.LogWarning($"{operationName} failed: Object not found");
                return false;
            }
            catch (AmazonS3Exception ex) when (ex.StatusCode == HttpStatusCode.Forbidden)
            {
                logger.LogError($"{operationName} failed: Access denied");
                return false;
            }
            catch (AmazonS3Exception ex) when (ex.StatusCode == HttpStatusCode.BadRequest)
            {
                logger.LogError($"{operationName} failed: Bad request - {ex.Message}");
                return false;
            }
            catch (AmazonS3Exception ex) when (ex.StatusCode == HttpStatusCode.InternalServerError)
            {
                logger.LogError($"{operationName} failed: S3 internal server error - {ex.Message}");
                return false;
            }
            catch (AmazonS3Exception ex) when (ex.StatusCode == HttpStatusCode.ServiceUnavailable)
            {
                logger.LogWarning($"{operationName} failed: S3 service unavailable - {ex.Message}");
                return false;
            }
            catch (AmazonS3Exception ex)
            {
                // Status codes without their own branch, RequestTimeout included, log with the
                // full exception.
                logger.LogError(ex, $"{operationName} failed: S3 error - {ex.Message}");
                return false;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, $"{operationName} failed with unexpected error");
                return false;
            }
        }

        /// <summary>
        /// Executes an S3 operation that returns a value with standardized error handling
        /// </summary>
        /// <typeparam name="T">Return type of the operation</typeparam>
        /// <param name="operation">The S3 operation to execute</param>
        /// <param name="operationName">A descriptive name for the operation (for logging)</param>
        /// <param name="logger">Logger to use for error reporting</param>
        /// <param name="defaultValue">Value to return if operation fails</param>
        /// <returns>The operation result, or default value if operation fails</returns>
        public static async Task<T> TryS3Operation<T>(
            Func<Task<T>> operation,
            string operationName,
            ILogger logger,
            T defaultValue = default)
        {
            try
            {
                // On failure defaultValue is returned. For reference types that is null unless one
                // is passed, so callers cannot tell a failure from a genuine null result.
                return await operation();
            }
            catch (OperationCanceledException)
            {
                logger.LogWarning($"{operationName} was cancelled");
                return defaultValue;
            }
            catch (AmazonS3Exception ex) when (ex.StatusCode == HttpStatusCode.NotFound)
            {
                logger.LogWarning($"{operationName} failed: Object not found");
                return defaultValue;
            }
            catch (AmazonS3Exception ex) when (ex.StatusCode == HttpStatusCode.Forbidden)
            {
                logger.LogError($"{operationName} failed: Access denied");
                return defaultValue;
            }
            catch (AmazonS3Exception ex) when (ex.StatusCode == HttpStatusCode.BadRequest)
            {
                logger.LogError($"{operationName} failed: Bad request - {ex.Message}");
                return defaultValue;
            }
            catch (AmazonS3Exception ex) when (ex.StatusCode == HttpStatusCode.InternalServerError)
            {
                logger.LogError($"{operationName} failed: S3 internal server error - {ex.Message}");
                return defaultValue;
            }
            catch (AmazonS3Exception ex) when (ex.StatusCode == HttpStatusCode.ServiceUnavailable)
            {
                logger.LogWarning($"{operationName} failed: S3 service unavailable - {ex.Message}");
                return defaultValue;
            }
            catch (AmazonS3Exception ex)
            {
                logger.LogError(ex, $"{operationName} failed: S3 error - {ex.Message}");
                return defaultValue;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, $"{operationName} failed with unexpected error");
                return defaultValue;
            }
        }

        /// <summary>
        /// Determines if an exception indicates a temporary error condition that may succeed if retried
        /// </summary>
        public static bool IsTransientException(Exception ex)
        {
            // Network-related exceptions
            if (ex is WebException || ex is SocketException)
                return true;

            // S3-specific transient errors
            if (ex is AmazonS3Exception s3Ex)
            {
                // RequestTimeout counts as transient here, although TryS3Operation has no branch
                // of its own for it.
                if (s3Ex.StatusCode == HttpStatusCode.InternalServerError ||
                    s3Ex.StatusCode == HttpStatusCode.ServiceUnavailable ||
                    s3Ex.StatusCode == HttpStatusCode.RequestTimeout)
                    return true;
            }

            // General transient error detection based on message patterns
            return ex.Message.Contains("timeout", StringComparison.OrdinalIgnoreCase) ||
                   ex.Message.Contains("temporarily unavailable", StringComparison.OrdinalIgnoreCase) ||
                   ex.Message.Contains("connection", StringComparison.OrdinalIgnoreCase);
        }
    }
}
