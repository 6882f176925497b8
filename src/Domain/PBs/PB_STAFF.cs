/*
 * Entity for one staff row, keyed by ISTID; the tests set it to 7 to match an account's ISTID.
 */
using System.ComponentModel.DataAnnotations;

namespace CN.ZYProcess.Renletia.Domain.PBs
{
    /// <summary>
    /// 职员
    /// </summary>
    public class PB_STAFF
    {
        [Key]
        public int ISTID { get; set; }
        public string CSTCODE { get; set; }
        public string CSTNAME { get; set; }
        public int ISTSTOP { get; set; }
    }
}
