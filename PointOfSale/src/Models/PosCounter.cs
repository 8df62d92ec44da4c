using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Best.Core.Entry;

namespace PointOfSale.Models
{
    // One pay counter: a screen, with its own cash drawer and its own bill
    // numbers. A counter holds a stock location and sells only from it.
    // Soft-deleted by its active flag.
    public class PosCounter : PosEntity, IActivatable
    {
        /// <summary>
        /// Unlike a branch code, a counter code is not limited to letters and digits and can run to
        /// 20 characters.
        /// </summary>
        [Required(ErrorMessage = "The Code is required.")]
        [StringLength(20)]
        public string Code { get; set; } = string.Empty;

        [Required(ErrorMessage = "The Name is required.")]
        [StringLength(100)]
        public string Name { get; set; } = string.Empty;

        // the stock location the counter sells from
        [Range(1, int.MaxValue, ErrorMessage = "The Location is required.")]
        public int LocationId { get; set; }
        public StockLocation Location { get; set; }

        public bool IsActive { get; set; } = true;

        [NotMapped]
        public string Display => $"{Code} - {Name}";
    }
}
