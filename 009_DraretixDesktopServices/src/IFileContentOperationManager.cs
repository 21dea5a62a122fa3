/*
 * Contract for adding or updating an exchange's file content and applying deletions.
 */
using Draretix.Desktop.Services.Models;

namespace Draretix.Desktop.Services;

public interface IFileContentOperationManager
{
    void AddOrUpdate(ExchangeInfo exchangeInfo);

    void Delete(FileContentDelete deleteOp);
}
