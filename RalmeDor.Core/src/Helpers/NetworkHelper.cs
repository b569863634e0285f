/*
 * Checks connectivity with one HTTPS GET to a fixed address, treating a success status received
 * within the timeout as online. Every failure is logged through LoggerService and reported as
 * offline instead of thrown.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using RalmeDor.Core.Services;

namespace RalmeDor.Core.Helpers
{
    public static class NetworkHelper
    {
        public static async Task<bool> HasInternetConnectionAsync(int timeoutMs = 3000)
        {
            try
            {
                using var client = new HttpClient
                {
                    Timeout = TimeSpan.FromMilliseconds(timeoutMs)
                };

                // ResponseHeadersRead lets the call complete once the headers arrive, so no
                // response body is downloaded.
                using var response = await client.GetAsync("https://1.1.1.1", HttpCompletionOption.ResponseHeadersRead);
                return response.IsSuccessStatusCode;
            }
            catch (HttpRequestException ex)
            {
                await LoggerService.LogWarningAsync("Network", $"Network check failed: {ex.Message}");
                return false;
            }
            catch (TaskCanceledException)
            {
                await LoggerService.LogWarningAsync("Network", "Network check timed out (no response).");
                return false;
            }
            catch (Exception ex)
            {
                await LoggerService.LogErrorAsync("Network", $"Unexpected error while checking connectivity: {ex.Message}", ex);
                return false;
            }
        }

        public static async Task<string> GetNetworkStatusAsync()
        {
            // Uses the default 3000 ms timeout and turns the result into a fixed display string.
            var ok = await HasInternetConnectionAsync();
            return ok ? "Online (reachable)" : "Offline or network blocked";
        }
    }
}
