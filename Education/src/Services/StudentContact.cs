using Education.Models;

namespace Education.Services;

/// <summary>One linked parent/guardian of a student.</summary>
public sealed record StudentContact(int ParentId, string? Serial, string Name, GuardianRelation Relation, string? Phone, bool IsPrimary);
