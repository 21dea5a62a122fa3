using Draretix.Readers;
using Draretix.Writers;
using MessagePack;

namespace Draretix.Clipboard;

/// <summary>
/// Copies exchanges out of an archive into a CopyPayload, and pastes a payload into an archive
/// under new ids.
/// </summary>
public class ClipboardManager
{
    public Task<CopyPayload> Copy(IEnumerable<int> exchangeIds, IArchiveReader archiveReader, CopyPolicyEnforcer enforcer)
    {
        var policy = enforcer.Policy;
        var payload = new CopyPayload
        {
            OptionType = policy.OptionType,
            SourceDirectory = policy.OptionType == CopyOptionType.InArchive
                ? policy.SourceDirectory ?? (archiveReader as DirectoryArchiveReader)?.BaseDirectory
                : null
        };

        var connectionIds = new HashSet<int>();

        foreach (var id in exchangeIds.Distinct())
        {
            var exchange = archiveReader.ReadExchange(id);

            if (exchange == null)
                continue;

            var copied = new CopiedExchange
            {
                Exchange = MessagePackSerializer.Serialize(exchange, ArchiveSerializer.Options),
                CopyRequestBody = archiveReader.HasRequestBody(id) && enforcer.AcceptBody(archiveReader.GetRequestBodyLength(id)),
                CopyResponseBody = archiveReader.HasResponseBody(id) && enforcer.AcceptBody(archiveReader.GetResponseBodyLength(id))
            };

            if (policy.OptionType == CopyOptionType.InMemory)
            {
                copied.RequestBody = copied.CopyRequestBody ? ReadAll(archiveReader.GetRequestBody(id)) : null;
                copied.ResponseBody = copied.CopyResponseBody ? ReadAll(archiveReader.GetResponseBody(id)) : null;
            }

            payload.Exchanges.Add(copied);

            if (policy.IncludeConnections && exchange.ConnectionId != 0 && connectionIds.Add(exchange.ConnectionId)
                && archiveReader.ReadConnection(exchange.ConnectionId) is { } connection)
                payload.Connections.Add(MessagePackSerializer.Serialize(connection, ArchiveSerializer.Options));
        }

        return Task.FromResult(payload);
    }

    /// <summary>
    /// Writes the payload into the writer's archive. Exchange and connection ids are renumbered
    /// after the highest ones the target reader holds. Returns what was written.
    /// </summary>
    public async Task<(List<ExchangeInfo> Exchanges, List<ConnectionInfo> Connections)> Paste(
        CopyPayload payload, IArchiveReader targetReader, DirectoryArchiveWriter writer)
    {
        writer.Init();

        var nextExchangeId = targetReader.ReadAllExchanges().Select(e => e.Id).DefaultIfEmpty(0).Max() + 1;
        var nextConnectionId = targetReader.ReadAllConnections().Select(c => c.Id).DefaultIfEmpty(0).Max() + 1;

        var connectionMap = new Dictionary<int, int>();
        var connections = new List<ConnectionInfo>();

        foreach (var bytes in payload.Connections)
        {
            var connection = MessagePackSerializer.Deserialize<ConnectionInfo>(bytes, ArchiveSerializer.Options);
            connectionMap[connection.Id] = nextConnectionId;
            connection.Id = nextConnectionId++;
            writer.Update(connection);
            connections.Add(connection);
        }

        using var source = payload.OptionType == CopyOptionType.InArchive && payload.SourceDirectory != null
                                                                           && Directory.Exists(payload.SourceDirectory)
            ? new DirectoryArchiveReader(payload.SourceDirectory, true)
            : null;

        var exchanges = new List<ExchangeInfo>();

        foreach (var copied in payload.Exchanges)
        {
            var exchange = MessagePackSerializer.Deserialize<ExchangeInfo>(copied.Exchange, ArchiveSerializer.Options);
            var sourceId = exchange.Id;

            exchange.Id = nextExchangeId++;
            // A connection that was not copied is not in this archive.
            exchange.ConnectionId = connectionMap.TryGetValue(exchange.ConnectionId, out var connectionId) ? connectionId : 0;

            var requestBody = copied.RequestBody != null ? new MemoryStream(copied.RequestBody)
                : copied.CopyRequestBody ? source?.GetRequestBody(sourceId) : null;
            var responseBody = copied.ResponseBody != null ? new MemoryStream(copied.ResponseBody)
                : copied.CopyResponseBody ? source?.GetResponseBody(sourceId) : null;

            await CopyBody(requestBody, () => writer.CreateRequestBody(exchange.Id)).ConfigureAwait(false);
            await CopyBody(responseBody, () => writer.CreateResponseBody(exchange.Id)).ConfigureAwait(false);

            writer.Update(exchange);
            exchanges.Add(exchange);
        }

        return (exchanges, connections);
    }

    private static async Task CopyBody(Stream? body, Func<Stream> create)
    {
        if (body == null)
            return;

        await using (body)
        await using (var destination = create())
            await body.CopyToAsync(destination).ConfigureAwait(false);
    }

    private static byte[]? ReadAll(Stream? stream)
    {
        if (stream == null)
            return null;

        using (stream)
        {
            using var memoryStream = new MemoryStream();
            stream.CopyTo(memoryStream);

            return memoryStream.ToArray();
        }
    }
}
