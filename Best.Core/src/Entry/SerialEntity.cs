using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Best.Controls;

namespace Best.Core.Entry;

/// <summary>A record that carries a serial number such as "C0001".</summary>
public interface ISerialNumbered
{
    string SerialNumber { get; set; }
}

/// <summary>A record that can be switched off without being deleted.</summary>
public interface IActivatable
{
    bool IsActive { get; set; }
}

/// <summary>
/// The base of every numbered record: its key, its serial number and when it was made and last
/// changed. Who made or changed it is left to each module's own base.
/// </summary>
public abstract class SerialEntity : ISerialNumbered
{
    public int Id { get; set; }

    /// <summary>The prefix and the running number, "C0001"; given by <see cref="SerialNumbers"/>.</summary>
    [StringLength(30)]
    public string SerialNumber { get; set; } = string.Empty;

    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;

    public DateTime? UpdatedUtc { get; set; }

    /// <summary>When it was made, in the user's time (the lists' Created column).</summary>
    [NotMapped]
    public DateTime CreatedLocal => CreatedUtc.ToClient();

    /// <summary>When it was last changed, in the user's time (the lists' Updated column).</summary>
    [NotMapped]
    public DateTime? UpdatedLocal => UpdatedUtc.ToClient();
}
