using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Best.Core.Entry;
using Contracting.Models;

namespace PointOfSale.Models
{
    // One branch of the company: its own bill-number series and its own
    // GSTIN. The Code starts every number of the branch's bills.
    public class PosBranch : PosEntity, IActivatable
    {
        /// <summary>
        /// Letters and digits only, at most 6, so the code can start a bill number without a
        /// separator clash or overflow.
        /// </summary>
        [Required(ErrorMessage = "The Code is required.")]
        [StringLength(6, ErrorMessage = "The Code is at most 6 letters (it starts every bill number of the branch).")]
        [RegularExpression("^[A-Za-z0-9]+$", ErrorMessage = "The Code takes letters and digits only.")]
        public string Code { get; set; } = string.Empty;

        [Required(ErrorMessage = "The Name is required.")]
        [StringLength(100)]
        public string Name { get; set; } = string.Empty;

        // The address the ticket printer shows under the company head - the
        // address of the invoice the till prints.
        [StringLength(200)]
        public string AddressLine1 { get; set; }

        [StringLength(200)]
        public string AddressLine2 { get; set; }

        [StringLength(100)]
        public string City { get; set; }

        [StringLength(30)]
        public string Phone { get; set; }

        [StringLength(100)]
        public string Email { get; set; }

        /// <summary>
        /// The Gstin attribute checks the format; the length cap is 15, the width of a GSTIN.
        /// </summary>
        [Gstin]
        [StringLength(15)]
        public string Gstin { get; set; }

        // Place of supply: the state's name and its two-digit GST state
        // number. The Code stays the bill-numbering code.
        [StringLength(50)]
        public string StateName { get; set; }

        /// <summary>
        /// Exactly two digits when given; blank is allowed because StringLength and the pattern do
        /// not make it required.
        /// </summary>
        [StringLength(2)]
        [RegularExpression("^[0-9]{2}$", ErrorMessage = "The State Code is two digits (e.g. 33).")]
        public string StateCode { get; set; }

        public bool IsActive { get; set; } = true;

        [NotMapped]
        public string Display => $"{Code} - {Name}";

        /// <summary>
        /// Blank parts are skipped so no stray commas print: line 1 "12 Main St", a blank line 2
        /// and city "Chennai" give "12 Main St, Chennai".
        /// </summary>
        [NotMapped]
        public string AddressText =>
            string.Join(", ", new[] { AddressLine1, AddressLine2, City }
                .Where(s => !string.IsNullOrWhiteSpace(s)));
    }
}
