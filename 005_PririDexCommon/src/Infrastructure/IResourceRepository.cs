using PririDex.Common.Objects;

namespace PririDex.Common.Infrastructure;

/// <summary>Interface for resource repositories.</summary>
public interface IResourceRepository
{
    /// <summary>Asynchronously retrieves a resource by its identifier.</summary>
    Task<ResourceItem?> GetByIdAsync(string keyName);

    /// <summary>Asynchronously creates a new resource.</summary>
    Task CreateAsync(ResourceItem item);

    /// <summary>Asynchronously updates an existing resource.</summary>
    Task UpdateAsync(ResourceItem item);

    /// <summary>Asynchronously deletes a resource.</summary>
    Task DeleteAsync(string keyName);

    /// <summary>Synchronously retrieves a resource by its identifier.</summary>
    ResourceItem GetById(string keyName);

    /// <summary>Synchronously creates a new resource.</summary>
    void Create(ResourceItem item);

    /// <summary>Synchronously updates an existing resource.</summary>
    void Update(ResourceItem item);

    /// <summary>Synchronously deletes a resource.</summary>
    void Delete(string keyName);
}
