/*
 * Plain record of one report item: report number, item position, item count and body.
 */
using System.ComponentModel.DataAnnotations;


namespace Web911.Core.Models
{
    public class MelvanorReport
    {
        public int reportNumber { get; set; }
        public int itemNumber { get; set; }
        public int itemCount { get; set; }
        public string body { get; set; }
    }
}
