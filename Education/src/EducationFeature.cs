/*
 * Declares an immutable record whose only value is one Enabled flag.
 */
namespace Education;

public sealed record EducationFeature(bool Enabled);
