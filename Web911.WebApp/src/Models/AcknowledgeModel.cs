/*
 * Carries one alarm together with the acknowledge code the user types, which must be present and
 * at most 15 characters long.
 */
using System.ComponentModel.DataAnnotations;
using Web911.Core.Models;

namespace Web911.WebApp.Models
{
    public class AcknowledgeModel
    {
        public AlarmModel Alarm { get; set; }

        [Required]
        [DataType(DataType.Password)]
        [StringLength(15, ErrorMessage = "Maximum {0} length is {2} characters.")]
        [Display(Name = "Ack Code")]
        public string AckCode { get; set; }
    }
}
