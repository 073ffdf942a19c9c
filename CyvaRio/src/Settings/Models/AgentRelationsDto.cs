/*
 * CustomerId is always set, while FolderId may be null.
 */
namespace CyvaRio.Settings.Models;

public record AgentRelationsDto(long CustomerId, long? FolderId);
