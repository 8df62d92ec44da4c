using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Best.Core.Entry;

namespace Education.Models;

/// <summary>A title in the library, with how many copies of it the library owns.</summary>
public class Book : EduEntity, IActivatable
{
    /// <summary>The title.</summary>
    [Required(ErrorMessage = "The Title is required.")]
    [StringLength(200)]
    public string Title { get; set; } = string.Empty;

    /// <summary>The author, if recorded.</summary>
    [StringLength(150)]
    public string? Author { get; set; }

    /// <summary>The ISBN, if recorded.</summary>
    [StringLength(20)]
    public string? Isbn { get; set; }

    /// <summary>The publisher, if recorded.</summary>
    [StringLength(150)]
    public string? Publisher { get; set; }

    /// <summary>The subject or kind of book, such as Science or Fiction.</summary>
    [StringLength(100)]
    public string? Category { get; set; }

    /// <summary>Where the book is kept.</summary>
    [StringLength(50)]
    public string? ShelfLocation { get; set; }

    /// <summary>The copies the library owns.</summary>
    [Range(0, 99999, ErrorMessage = "The Copies owned must be between 0 and 99999.")]
    public int TotalCopies { get; set; } = 1;

    /// <summary>The price of a copy - what a lost copy is charged at.</summary>
    [Range(typeof(decimal), "0", "9999999999999", ErrorMessage = "The Price cannot be negative.")]
    public decimal Price { get; set; }

    /// <summary>An inactive title is kept on file but no longer lent.</summary>
    public bool IsActive { get; set; } = true;

    /// <summary>The book label for lookups.</summary>
    [NotMapped]
    public string Display => SerialNumber + " - " + Title;
}
