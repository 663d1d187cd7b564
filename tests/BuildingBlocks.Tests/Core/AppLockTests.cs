using BuildingBlocks.Behaviors;
using BuildingBlocks.Core;
using MediatR;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace BuildingBlocks.Tests.Core;

public class AppLockTests
{
    public record LockedCommand(string Key, AcquireAppLockType Type, Task Release) : IRequest, IAppLockCommand
    {
        /// <summary>
        /// RunContinuationsAsynchronously stops the test code that awaits Entered from running
        /// inline on the handler's thread when SetResult is called.
        /// </summary>
        public TaskCompletionSource Entered { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public Task<AcquireAppLockOptions> GetAppLockOptionsAsync(IServiceProvider sp, CancellationToken cancellationToken)
            => Task.FromResult(new AcquireAppLockOptions { Key = Key, Type = Type, Timeout = TimeSpan.FromSeconds(10) });
    }

    public class LockedCommandHandler : IRequestHandler<LockedCommand>
    {
        public async Task Handle(LockedCommand request, CancellationToken cancellationToken)
        {
            request.Entered.SetResult();
            // The handler keeps the lock until Release completes. Command b gets an already
            // completed task, so it returns as soon as it enters.
            await request.Release;
        }
    }

    private static IServiceProvider Provider() => new ServiceCollection()
        .AddLogging()
        .AddSingleton<IConfiguration>(new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["ConnectionStrings:Redis"] = Environment.GetEnvironmentVariable("BB_TEST_REDIS") ?? "127.0.0.1:6379"
        }).Build())
        .AddMediatR(c => c.RegisterServicesFromAssemblyContaining<AppLockTests>().AddOpenBehavior(typeof(AppLockPipelineBehavior<,>)))
        .AddCustomAppLock()
        .BuildServiceProvider();

    private static async Task SecondCommandWaitsForTheFirst(IServiceProvider first, IServiceProvider second, AcquireAppLockType type)
    {
        var key = Guid.NewGuid().ToString();
        var release = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        LockedCommand a = new(key, type, release.Task), b = new(key, type, Task.CompletedTask);

        var runA = first.GetRequiredService<IMediator>().Send(a);
        // Sending b only after a's handler has entered guarantees that a holds the lock. Without
        // this wait, b could take it first.
        await a.Entered.Task.WaitAsync(TimeSpan.FromSeconds(10));
        var runB = second.GetRequiredService<IMediator>().Send(b);
        // A 300 ms acquire on the same key must throw TimeoutException, which shows the key is
        // held while a waits on its release.
        await Assert.ThrowsAsync<TimeoutException>(() => second.GetRequiredAppLockService()
            .AcquireByOptionsAsync(new AcquireAppLockOptions { Key = key, Type = type, Timeout = TimeSpan.FromMilliseconds(300) }));
        Assert.False(b.Entered.Task.IsCompleted);

        release.SetResult();
        await Task.WhenAll(runA, runB).WaitAsync(TimeSpan.FromSeconds(10));
        Assert.True(b.Entered.Task.IsCompleted);
    }

    [Fact]
    public Task Local_lock_makes_a_second_command_wait()
    {
        var sp = Provider();
        return SecondCommandWaitsForTheFirst(sp, sp, AcquireAppLockType.Local);
    }

    [Fact]
    public Task Redis_lock_makes_a_command_in_another_provider_wait()
        => SecondCommandWaitsForTheFirst(Provider(), Provider(), AcquireAppLockType.Distributed);
}
