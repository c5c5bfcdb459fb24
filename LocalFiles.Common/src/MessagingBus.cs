/*
 * A static hub built on two unbounded channels: producers queue work items for the Orchestrator
 * loop to take one at a time, and each state change is both kept in a readable property and queued
 * for readers that take changes one at a time.
 */
using System.Threading.Channels;

namespace LocalFiles.Common;

public class MessagingBus
{
    private static readonly Channel<WorkItem> _workItems = Channel.CreateUnbounded<WorkItem>();

    private static readonly Channel<ApplicationState> _applicationState = Channel.CreateUnbounded<ApplicationState>();

    /// <summary>
    /// Set before the channel write, so the property is current even when nobody reads the state
    /// channel.
    /// </summary>
    public static ApplicationState CurrentApplicationState { get; private set; } = ApplicationState.Idle;

    internal static async Task SetApplicationStateAsync(ApplicationState state)
    {
        CurrentApplicationState = state;
        await _applicationState.Writer.WriteAsync(state);
    }

    public static async Task AddWorkItemAsync(WorkItem workItem)
    {
        await _workItems.Writer.WriteAsync(workItem);
    }

    public static async Task<WorkItem?> GetWorkItemAsync(CancellationToken cancellationToken = default)
    {
        return await _workItems.Reader.ReadAsync(cancellationToken);
    }

    /// <summary>
    /// Takes exactly one queued state and invokes the callback once; a caller that wants every
    /// change has to call this again.
    /// </summary>
    public static async Task GetApplicationStateAsync(Action<ApplicationState> action)
    {
        var item = await _applicationState.Reader.ReadAsync();

        action(item);
    }
}
