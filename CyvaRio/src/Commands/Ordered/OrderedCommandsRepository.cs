/*
 * Keeps the queue of OrderedCommand entries persisted in OrderedCommands.txt under the data
 * folder, mapping each one to private DTOs for storage and back. ReadAll loads the file into the
 * cached _repository, so ReadAll must run before Append or Remove. Append and Remove change that
 * cached list and then save all of it. One SemaphoreSlim lets only one of the three work at a
 * time. Loaded commands are rebuilt through the service provider so that they get their
 * constructor dependencies.
 */
using System.Diagnostics.CodeAnalysis;
using CyvaRio.Commands.Execution.Package;
using CyvaRio.Infra.FileAbstraction;
using Microsoft.Extensions.DependencyInjection;

namespace CyvaRio.Commands.Ordered;

internal class OrderedCommandsRepository : IOrderedCommandsRepository
{
	private readonly IFileRepositoryAccessor _fileRepositoryAccessor;
	private readonly IServiceProvider _serviceProvider;

	private OrderedCommandsRepositoryDto _repository;
	/// <summary>
	/// A count of 1 with a maximum of 1 makes this an async mutex, so this instance's loads and
	/// saves do not overlap.
	/// </summary>
	private readonly SemaphoreSlim _semaphoreSlim;

	private readonly string _repositoryPath;

	public OrderedCommandsRepository(IFileRepositoryAccessor fileRepositoryAccessor,
		IFileLocations fileLocations, IServiceProvider serviceProvider)
	{
		_fileRepositoryAccessor = fileRepositoryAccessor;
		_serviceProvider = serviceProvider;
		_semaphoreSlim = new SemaphoreSlim(1, 1);
		_repositoryPath = Path.Combine(fileLocations.Data, "OrderedCommands.txt");
	}

	/// <summary>
	/// These attributes keep all members of the DTO types when trimming, so the file serializer can
	/// still reach them.
	/// </summary>
	[DynamicDependency(DynamicallyAccessedMemberTypes.All, typeof(OrderedCommandsRepositoryDto))]
	[DynamicDependency(DynamicallyAccessedMemberTypes.All, typeof(OrderedCommandDto))]
	[DynamicDependency(DynamicallyAccessedMemberTypes.All, typeof(PackageCommandDto))]
	public async ValueTask Append(OrderedCommand command)
	{
		await _semaphoreSlim.WaitAsync();
		try
		{
			_repository.OrderedCommands.Add(Map(command));
			await _fileRepositoryAccessor.Save(_repositoryPath, _repository);
		}
		finally
		{
			_semaphoreSlim.Release();
		}
	}

	[DynamicDependency(DynamicallyAccessedMemberTypes.All, typeof(OrderedCommandsRepositoryDto))]
	[DynamicDependency(DynamicallyAccessedMemberTypes.All, typeof(OrderedCommandDto))]
	[DynamicDependency(DynamicallyAccessedMemberTypes.All, typeof(PackageCommandDto))]
	public async ValueTask Remove(OrderedCommand command)
	{
		await _semaphoreSlim.WaitAsync();
		try
		{
			// Entries match on the inner command Id, which is also OrderedCommand.Id, so every
			// entry with that Id is removed. An absent Id still rewrites the file unchanged.
			_repository.OrderedCommands.RemoveAll(dto => dto.Command.Id == command.Id);
			await _fileRepositoryAccessor.Save(_repositoryPath, _repository);
		}
		finally
		{
			_semaphoreSlim.Release();
		}
	}

	[DynamicDependency(DynamicallyAccessedMemberTypes.All, typeof(OrderedCommandsRepositoryDto))]
	[DynamicDependency(DynamicallyAccessedMemberTypes.All, typeof(OrderedCommandDto))]
	[DynamicDependency(DynamicallyAccessedMemberTypes.All, typeof(PackageCommandDto))]
	public async ValueTask<IReadOnlyList<OrderedCommand>> ReadAll()
	{
		await _semaphoreSlim.WaitAsync();
		try
		{
			// When Load returns null, an empty list is used, so the result is zero commands.
			_repository = await _fileRepositoryAccessor.Load<OrderedCommandsRepositoryDto>(_repositoryPath) ??
			              new OrderedCommandsRepositoryDto() { OrderedCommands = new List<OrderedCommandDto>() };
			// Mapped under the semaphore, so an Append or Remove cannot change the list meanwhile.
			return _repository.OrderedCommands.Select(Map).ToList();
		}
		finally
		{
			_semaphoreSlim.Release();
		}
	}

	private static OrderedCommandDto Map(OrderedCommand command)
	{
		// Only the inner command and the four queue settings are stored; Id needs no field of its
		// own because it reads through Command.
		return new OrderedCommandDto()
		{
			Command = Map(command.Command),
			WaitForProcessExitTimeoutSeconds = command.WaitForProcessExitTimeoutSeconds,
			SleepBeforeNextCommandSeconds = command.SleepBeforeNextCommandSeconds,
			EnqueuedAt = command.EnqueuedAt,
			QueueTtlSeconds = command.QueueTtlSeconds,
		};
	}
	
	private static PackageCommandDto Map(PackageCommand command)
	{
		return new PackageCommandDto()
		{
			Id = command.Id,
			RunArguments = command.RunArguments,
			Name = command.Name,
			Version = command.Version,
			DownloadUrl = command.DownloadUrl,
			Checksum = command.Checksum,
		};
	}

	private OrderedCommand Map(OrderedCommandDto dto)
	{
		// ActivatorUtilities fills OrderedCommand's constructor parameters, the ordered-commands
		// service and the time provider, from the service provider. Without them a restored
		// command could not enqueue or check its TTL.
		OrderedCommand command = ActivatorUtilities.CreateInstance<OrderedCommand>(_serviceProvider);
		command.Command = Map(dto.Command);
		command.WaitForProcessExitTimeoutSeconds = dto.WaitForProcessExitTimeoutSeconds;
		command.SleepBeforeNextCommandSeconds = dto.SleepBeforeNextCommandSeconds;
		command.EnqueuedAt = dto.EnqueuedAt;
		command.QueueTtlSeconds = dto.QueueTtlSeconds;

		return command;
	}

	private PackageCommand Map(PackageCommandDto dto)
	{
		// The package command is built the same way, so it gets its constructor dependencies; its
		// Execute is what the service later calls.
		PackageCommand command = ActivatorUtilities.CreateInstance<PackageCommand>(_serviceProvider);
		command.Id = dto.Id;
		command.RunArguments = dto.RunArguments;
		command.Name = dto.Name;
		command.Version = dto.Version;
		command.DownloadUrl = dto.DownloadUrl;
		command.Checksum = dto.Checksum;

		return command;
	}
	
	/// <summary>
	/// These private nested types fix the on-disk layout: one list of entries, each holding a
	/// PackageCommandDto and the queue settings.
	/// </summary>
	private class OrderedCommandsRepositoryDto
	{
		public List<OrderedCommandDto> OrderedCommands { get; set; }
	}
	
	private class OrderedCommandDto
	{
		public PackageCommandDto Command { get; set; }
		public int? WaitForProcessExitTimeoutSeconds { get; set; }
		public int? SleepBeforeNextCommandSeconds { get; set; }
		public int? QueueTtlSeconds { get; set; }
		public DateTimeOffset? EnqueuedAt { get; set; }
	}
}
