/*
 * Holds one seating line: a room, class, subject, roll range and count.
 */
using Education.Models;

namespace Education.Services;

public sealed record HallNoticeLine(Room Room, string ClassName, string Subject, string FromRoll, string ToRoll, int Count);
