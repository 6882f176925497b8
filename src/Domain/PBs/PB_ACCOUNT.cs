/*
 * Entity for one account row in PBDbContext, keyed by IACCID, which the database assigns on insert
 * when left at zero; DHTDATE_E_L may be null.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace CN.ZYProcess.Renletia.Domain.PBs
{
    /// <summary>
    /// 帐套
    /// </summary>
    public class PB_ACCOUNT
    {
        [Key]
        public int IACCID { get; set; }
        public string CACCCODE { get; set; }
        public string CACCNAME { get; set; }
        public int ISTID { get; set; }
        public int ISTSTOP { get; set; }
        public DateTime? DHTDATE_E_L { get; set; }
    }
}
