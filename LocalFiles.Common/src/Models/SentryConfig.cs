/*
 * Holds Sentry reporting settings: the DSN, minimum levels as strings and the trace sample rate.
 */
namespace LocalFiles.Common.Models;

public class SentryConfig
{
    public string DSN { get; set; } = string.Empty;
    public string MinimumBreadcrumbLevel { get; set; } = string.Empty;
    public string MinimumEventLevel { get; set; } = string.Empty;
    public double TraceSampleRate { get; set; }
}
