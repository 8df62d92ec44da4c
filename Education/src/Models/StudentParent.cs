namespace Education.Models;

/// <summary>
/// The link from a <see cref="Parent"/> to a <see cref="Student"/>.
/// </summary>
public class StudentParent
{
    /// <summary>The unique identifier.</summary>
    public int Id { get; set; }

    /// <summary>The student.</summary>
    public int StudentId { get; set; }

    /// <summary>The student.</summary>
    public Student? Student { get; set; }

    /// <summary>The parent.</summary>
    public int ParentId { get; set; }

    /// <summary>The parent.</summary>
    public Parent? Parent { get; set; }

    /// <summary>
    /// Whether this parent is the student's primary contact.
    /// </summary>
    public bool IsPrimaryContact { get; set; }
}
