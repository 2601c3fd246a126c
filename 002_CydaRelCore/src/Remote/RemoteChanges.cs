/*
 * Fetches the changes recorded after a given sequence number, as one RemoteChangeSet, and maps any
 * non-200 reply through RemoteRepository.Failure.
 */
using System.Net;
using System.Text.Json;

namespace CydaRel.Core.Remote;

/// <summary>
/// 一次增量同步。<c>Reset</c> 为真表示改动序列已无法衔接，需要整体重新拉取。
/// </summary>
public sealed record RemoteChangeSet(long Seq, bool Reset, IReadOnlyList<RemoteChangeGroup> Changes);

public sealed record RemoteChangeGroup(string Entity, IReadOnlyList<string> Ids);

public static class RemoteChanges
{
    /// <summary>
    /// Web defaults map camelCase JSON names such as seq, reset and changes onto the record's
    /// constructor parameters, and match names case-insensitively.
    /// </summary>
    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);

    public static RemoteChangeSet Since(RemoteConnection connection, long since)
    {
        var (status, body) = connection.Send(HttpMethod.Get, $"api/v1/changes?since={since}");
        if (status != HttpStatusCode.OK)
        {
            throw RemoteRepository.Failure(status, body, "changes");
        }
        return JsonSerializer.Deserialize<RemoteChangeSet>(body, Web)!;
    }
}
