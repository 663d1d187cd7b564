/*
 * Creation and last-modification times and user names; the last-modified fields are nullable.
 */
namespace BuildingBlocks.Core.Model;

public interface IAudit
{
    DateTime CreatedAt { get; set; }
    string? CreatedBy { get; set; }
    DateTime? LastModified { get; set; }
    string? LastModifiedBy { get; set; }
}
