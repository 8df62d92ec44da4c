/*
 * Record of one chat channel: kind flags, unread count and last message time.
 */
namespace Best.Api.Contracts;

public sealed record ChatChannelDto(int Id, string Name, bool IsDirect, bool IsEveryone, int Unread, DateTime LastMessageUtc);
